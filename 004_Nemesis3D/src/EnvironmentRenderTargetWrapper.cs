using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using Nemesis3D.Enviromental;
using Microsoft.Xna.Framework;


namespace Nemesis3D
{
    /// <summary>
    /// Handles rendering of multiple environment simultaniously
    /// assumes you add all objects in the frame before calling render
    /// shouldn't be called more than once per frame
    /// environment can be changed (but not from the rendering thread)
    /// </summary>
    public class EnvironmentRenderTargetWrapper
    {
        /// <summary>
        /// Stays -1 from Clear until SetEnvironment; the Add methods index targets with it, so an
        /// environment must be set before adding anything.
        /// </summary>
        int myCurrentEnvironment = -1;
        EffectWrapperManager myEffectManager;
        List<Enviroment> myEnviroments = new List<Enviroment>();
        List<DynamicModelRenderTarget> myEnviromentTargets = new List<DynamicModelRenderTarget>();
        public EnvironmentRenderTargetWrapper(EffectWrapperManager aEffectWrapperManager)
        {
            myEffectManager = aEffectWrapperManager;
            // Twenty targets are made up front and reused every frame; target i always serves the
            // environment at index i.
            myEnviromentTargets.Capacity = 20;
            for (int i = 0; i < 20; i++)
            {
                myEnviromentTargets.Add(new DynamicModelRenderTarget(myEffectManager));
            }
        }

        /// <summary>
        /// Make's it so that any changes in the drawing list are accounted for
        /// have to call this or else changes lag a frame behind
        /// </summary>
        public void UpdateLists()
        {
            // Updates every target, including ones not paired with an environment this frame.
            for (int i = 0; i < myEnviromentTargets.Count; i++)
            {
                myEnviromentTargets[i].UpdateLists();
            }
        }

        /// <summary>
        /// Should be called at the start of a frame before any enviroment is set
        /// </summary>
        public void Clear()
        {
            myCurrentEnvironment = -1;
            // Only the targets paired with an environment since the last Clear are cleared.
            for (int i = 0; i < myEnviroments.Count; i++)
            {
                myEnviromentTargets[i].Clear();
            }
            myEnviroments.Clear();
        }
        /// <summary>
        /// Sets the current enviroment
        ///  you should set an enviroment before you call add model to make sure it's added under the 
        /// correct enviroment
        /// </summary>
        public void SetEnvironment(Enviroment aEnvironment)
        {
            // A repeated environment reuses its index, so all its models land in the same target.
            int i = myEnviroments.IndexOf(aEnvironment);
            if (i < 0)
            {
                // At most 60 distinct environments per frame; the next one throws.
                if (myEnviroments.Count < 60)
                {
                    myCurrentEnvironment = myEnviroments.Count;
                    myEnviroments.Add(aEnvironment);
                    // Past the first 20, targets are added one at a time and never removed, so
                    // later frames reuse them.
                    if (myEnviroments.Count > myEnviromentTargets.Count)
                    {

                        myEnviromentTargets.Add(new DynamicModelRenderTarget(myEffectManager));
                    }
                }
                else
                {
                    throw new Exception("Limit Reached");
                }
            }
            else
            {
                myCurrentEnvironment = i;
            }
        }
        /// <summary>
        /// Adds a model to the list to be rendered
        /// </summary>
        public void AddModel(Model_Mesh aModelMesh, ref Matrix aMatrix, ref Vector4 aTint, float aSubstanceTint)
        {
            myEnviromentTargets[myCurrentEnvironment].AddModel(aModelMesh, ref aMatrix, ref aTint, aSubstanceTint);
        }

        /// <summary>
        /// Adds a decal to the list to be rendered
        /// </summary>
        public void AddDecal(Model_Mesh aModelMesh, ref Matrix aMatrix, ref Matrix aInverseMatrix, ref Vector4 aTint)
        {
            myEnviromentTargets[myCurrentEnvironment].AddDecal(aModelMesh, ref aMatrix, ref aInverseMatrix, ref aTint);
        }

        /// <summary>
        /// Adds a skinned object to the list to be rendered
        /// </summary>
        public void AddSkinnedObject(ModelNode aObject, ReadOnlyCollection<Matrix> someBoneMatrixes, ref Vector4 aTint,
                                     float aSubstanceTint)
        {
            myEnviromentTargets[myCurrentEnvironment].AddSkinnedObject(aObject, someBoneMatrixes, ref aTint, aSubstanceTint);
        }

        /// <summary>
        /// Render's object in a full frame render
        /// </summary>
        /// <param name="aRenderHelper"></param>
        public void Render(RenderHelper aRenderHelper)
        {
            for (int i = 0; i < myEnviroments.Count; i++)
            {
                for (int j = 0; j < myEffectManager.myEffectWrappers.Count; j++)
                {
                    // Every effect gets this environment's maps and cube values before its target
                    // draws, since the same effects serve all environments. Only the first box is
                    // read, so each environment needs at least one.
                    myEffectManager.myEffectWrappers[j].AmbientMap.SetValue(myEnviroments[i].myBoxes[0].myAmbientEnviromentalMap);
                    myEffectManager.myEffectWrappers[j].EnviromentalMap.SetValue(myEnviroments[i].myBoxes[0].myWorldEnviromentalMap);
                    myEffectManager.myEffectWrappers[j].CubeSize.SetValue(myEnviroments[i].myBoxes[0].myProjCubeSize);
                    myEffectManager.myEffectWrappers[j].CubeCenter.SetValue(myEnviroments[i].myBoxes[0].myProjCubeCenter);
                    myEffectManager.myEffectWrappers[j].RealCubeCenter.SetValue(myEnviroments[i].myBoxes[0].myCubeCenter);
                    myEffectManager.myEffectWrappers[j].SkyMap.SetValue(myEnviroments[i].myBoxes[0].mySkyMap);
                }
                myEnviromentTargets[i].Render(aRenderHelper);
            }
        }
        /// <summary>
        /// Render's with skinned geometry
        /// </summary>
        /// <param name="aRenderHelper"></param>
        public void RenderSkinned(RenderHelper aRenderHelper)
        {
            for (int i = 0; i < myEnviroments.Count; i++)
            {
                for (int j = 0; j < myEffectManager.myEffectWrappers.Count; j++)
                {
                    // Same per-environment effect setup as Render, here before skinned geometry
                    // draws.
                    myEffectManager.myEffectWrappers[j].AmbientMap.SetValue(myEnviroments[i].myBoxes[0].myAmbientEnviromentalMap);
                    myEffectManager.myEffectWrappers[j].EnviromentalMap.SetValue(myEnviroments[i].myBoxes[0].myWorldEnviromentalMap);
                    myEffectManager.myEffectWrappers[j].CubeSize.SetValue(myEnviroments[i].myBoxes[0].myProjCubeSize);
                    myEffectManager.myEffectWrappers[j].CubeCenter.SetValue(myEnviroments[i].myBoxes[0].myProjCubeCenter);
                    myEffectManager.myEffectWrappers[j].RealCubeCenter.SetValue(myEnviroments[i].myBoxes[0].myCubeCenter);
                    myEffectManager.myEffectWrappers[j].SkyMap.SetValue(myEnviroments[i].myBoxes[0].mySkyMap);
                }
                myEnviromentTargets[i].RenderSkinned(aRenderHelper);
            }
            
        }

        /// <summary>
        /// Render's Decals AND ONLY DECALS
        /// </summary>
        public void RenderDecals(RenderHelper aRenderHelper,int aDecalTypeMask)
        {
            for (int i = 0; i < myEnviroments.Count; i++)
            {
                for (int j = 0; j < myEffectManager.myEffectWrappers.Count; j++)
                {
                    // Same per-environment effect setup again, before this environment's decals
                    // draw.
                    myEffectManager.myEffectWrappers[j].AmbientMap.SetValue(myEnviroments[i].myBoxes[0].myAmbientEnviromentalMap);
                    myEffectManager.myEffectWrappers[j].EnviromentalMap.SetValue(myEnviroments[i].myBoxes[0].myWorldEnviromentalMap);
                    myEffectManager.myEffectWrappers[j].CubeSize.SetValue(myEnviroments[i].myBoxes[0].myProjCubeSize);
                    myEffectManager.myEffectWrappers[j].CubeCenter.SetValue(myEnviroments[i].myBoxes[0].myProjCubeCenter);
                    myEffectManager.myEffectWrappers[j].RealCubeCenter.SetValue(myEnviroments[i].myBoxes[0].myCubeCenter);
                    myEffectManager.myEffectWrappers[j].SkyMap.SetValue(myEnviroments[i].myBoxes[0].mySkyMap);
                }
                myEnviromentTargets[i].RenderDecals(aRenderHelper,aDecalTypeMask);
            }
        }
        
    }
}
