/*
 * Pairs a scene instance with the integer id of the environment it is filed under.
 */
namespace Nemesis3D.Enviromental
{
    public class EnvInstance
    {
        public Instance myInstance;
        public int myEnvID;

        public EnvInstance(Instance aInstance, int aEnv)
        {
            myInstance = aInstance;
            myEnvID = aEnv;
        }
    }
}
