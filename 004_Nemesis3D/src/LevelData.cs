/*
 * Plain data types for a level's static content: value-type records for each placed model and
 * light, and LevelData, which gathers those records together with the level's triggers, entity
 * data, walking-plane mesh, cinematics and minimap texture.
 */
namespace Nemesis3D
{
    using System.Collections.Generic;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;

    #region Using Directives
    #endregion


    ///<summary>
    ///An instance of a model in a level.
    ///</summary>
    public struct LevelInstance_Model
    {
        #region Data Members

        public Matrix myOrientation;
        public ModelNode_Wrapper myModel;
        public string myModelName;
        public string myInstanceName;
        /// <summary>
        /// A reference field, so every copy of the struct shares the same list object.
        /// </summary>
        public List<LevelInstance_Model_LightInstance> myLightAnimationData;
        public Vector4 myTint;
        public float mySubstanceTint;
        public Matrix myOverRide;
        public bool myIsUserAdded;
        public bool myIsScaled;
        public bool myUseAbsoluteOrientation;

        #endregion

        /// <summary>
        /// Copies each argument into its matching field; every field of a struct must be assigned
        /// before its constructor returns.
        /// </summary>
        public LevelInstance_Model(Matrix aOrientation, ModelNode_Wrapper aModel, string aModelName, string aInstanceName, List<LevelInstance_Model_LightInstance> aLightAnimationData, Vector4 aTint, float aSubstanceTint, Matrix aOverRide, bool aIsUserAdded, bool aIsScaled, bool aUseAbsolute)
        {
            myOrientation = aOrientation;
            myModel = aModel;
            myModelName = aModelName;
            myInstanceName = aInstanceName;
            myLightAnimationData = aLightAnimationData;
            myTint = aTint;
            mySubstanceTint = aSubstanceTint;
            myOverRide = aOverRide;
            myIsUserAdded = aIsUserAdded;
            myIsScaled = aIsScaled;
            myUseAbsoluteOrientation = aUseAbsolute;
        }
    }

    ///<summary>
    ///An instance of a light in a level.
    ///</summary>
    public struct LevelInstance_Light
    {
        #region Data Members

        public Matrix myOrientation;
        public Light myLight;

        #endregion 
        /// <summary>
        /// Stores the placement matrix together with the light it applies to.
        /// </summary>
        public LevelInstance_Light(Matrix aOrientation, Light aLight)
        {
            myOrientation = aOrientation;
            myLight = aLight;
        }
    }


    ///<summary>
    ///Used to define the static level content.
    ///</summary>
    public class LevelData
    {
        #region Data Members

        /// <summary>
        /// Because the entries are structs, the list indexer returns copies; changing a field means
        /// writing the modified copy back into the list.
        /// </summary>
        public List<LevelInstance_Model> myModelInstances = new List<LevelInstance_Model>();
        public List<LevelInstance_Light> myLightInstances = new List<LevelInstance_Light>();

        /// <summary>
        /// These reference fields start null until assigned; only the two instance lists are
        /// created with the object.
        /// </summary>
        public Common.Triggers.AreaTriggerContainer myAreaTriggers;
        public Common.Triggers.DataTriggerContainer myDataTriggers;
        public Common.Triggers.TimeTriggerContainer myTimeTriggers;

        public Common.EntityDataContainer myEntityData;
        public Common.MeshData myWalkingPlaneMesh;
        public  Common.Animation.CinematicContainer myCinematics;

        public Texture2D myMiniMap;
        #endregion
    }
}
