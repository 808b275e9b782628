/*
 * Plain data listing props, each with a model name, an instance name, an orientation matrix and a
 * scale flag.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Common
{
    public class PropsContainer
    {
        public List<Prop> myProps = new List<Prop>();
    }

    public class Prop
    {
        public string myModel;
        public string myInstance;
        public Matrix myOrientation;
        public bool myIsScaled;


    };

}
