/*
 * Keeps the meshes that have been added and passes each new one on to every registered
 * MeshListener. A listener registered later is not told about meshes already in the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;

namespace Nemesis3D
{
    public class Model_Mesh_Container
    {
        #region Fields
        List<Model_Mesh> myMeshList = new List<Model_Mesh>();
        List<MeshListener> myListeners = new List<MeshListener>();
        #endregion

        #region Constructor
        public Model_Mesh_Container()
        {
        }
        #endregion

        #region Methods
        public void AddMesh(Model_Mesh aMesh)
        {
            myMeshList.Add(aMesh);
            for (int i = 0; i < myListeners.Count(); i++)
            {
                myListeners[i].AddMesh(aMesh);   
            }
        }
        public void AddListener(MeshListener aListener)
        {
            myListeners.Add(aListener);
        }
        public void GetMeshList(ref List<Model_Mesh> aMeshList)
        {
            // Hands out the internal list itself, so the caller's changes affect this container.
            aMeshList = myMeshList;
        }
        #endregion
    }
}
