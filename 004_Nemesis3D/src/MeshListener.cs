/*
 * Contract for anything that accepts meshes through AddMesh.
 */
namespace Nemesis3D
{
    public interface MeshListener
    {
        void AddMesh(Model_Mesh aMesh);
    }
}
