/*
 * Maps an object name to a list of image names; ImageBindingList gathers these bindings.
 */
using System.Collections.Generic;

namespace Common.Image
{
    public class ImageBinding
    {
        public string myObjectName;
        public List<string> myImages;
    }

    public class ImageBindingList
    {
        public List<ImageBinding> myBindings;
    }
}
