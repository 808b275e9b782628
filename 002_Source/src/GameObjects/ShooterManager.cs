/*
 * Builds one shooter for each entry in a loaded shooter database, then passes each frame's update
 * to every shooter in list order.
 */
using System.Collections.Generic;
using Common;
using Nemesis3D;

namespace EuphoriaGame.GameObjects
{
	public class ShooterManager
	{
        List<Shooter> myShooters = new List<Shooter>();
		public ShooterManager()
		{
		}

        public void LoadDataBase(string aDataBase)
        {
            // Clearing first means a reload replaces the shooters instead of adding to them.
            myShooters.Clear();

            ShooterDataList shooterDataBase = Root.Instance.myContentManager.Load<ShooterDataList>(aDataBase);
            for (int i = 0; i < shooterDataBase.myShooters.Count; i++)
            {
                myShooters.Add(new Shooter(shooterDataBase.myShooters[i]));
            }
        }

        public void Update(int aElapsedFrame)
        {
            for (int i = 0; i < myShooters.Count; i++)
            {
                myShooters[i].Update(aElapsedFrame);
            }
        }

	}
}
