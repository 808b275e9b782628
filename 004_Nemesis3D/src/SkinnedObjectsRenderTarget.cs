/*
 * Collects skinned instances to draw and lends each one a preallocated bone-matrix array from a
 * pool that grows in steps of ten; Clear empties the instance list and rewinds the pool index but
 * keeps the arrays for reuse.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Xna.Framework;

namespace Nemesis3D
{
    public class SkinnedObjectsRenderTarget
    {
        public SkinnedObjectsRenderTarget()
        {
            for (int i = 0; i < 10; i++) myMatrixLists.Add(new Matrix[AnimationBlender.MaxBoneCount]);
            mySkinnedObjects.Capacity = 10;
        }
        
        public List<Matrix[]> myMatrixLists = new List<Matrix[]>();
        public List<SkinnedObjectStruct> mySkinnedObjects = new List<SkinnedObjectStruct>();

        int myCurrentMatrix = 0;

        public void AddSkinnedInstance(ModelNode aNode,
                                                   ReadOnlyCollection<Matrix> someMatrixes,
                                                   ref Vector4 aTint,
                                                   float aSubstanceTint)
        {
            // When the pool runs out, ten more arrays of AnimationBlender.MaxBoneCount are added,
            // so the eleventh instance after a Clear is the first to grow it.
            if (myCurrentMatrix >= myMatrixLists.Count) for (int i = 0; i < 10; i++) myMatrixLists.Add(new Matrix[AnimationBlender.MaxBoneCount]);

            mySkinnedObjects.Add(new SkinnedObjectStruct(aNode, someMatrixes, myMatrixLists[myCurrentMatrix], ref aTint, aSubstanceTint));
            myCurrentMatrix++;
        }

        public void Clear()
        {
            // The arrays are kept, so structs taken before Clear share arrays that the next adds
            // overwrite.
            mySkinnedObjects.Clear();
            myCurrentMatrix = 0;
        }


    }
}
