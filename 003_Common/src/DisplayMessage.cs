/*
 * Holds a message's text lines and images. The parameterless constructor leaves the text list
 * null, while the image list starts empty in both constructors.
 */
namespace Common
{
    using System.Collections.Generic;

    public class DisplayMessage
    {
        public List<string> myMessageList;
        public List<DisplayImage> myImageList = new List<DisplayImage>();
        public DisplayMessage()
        { }

        public DisplayMessage(List<string> aMessageList)
        {
            myMessageList = aMessageList;
        }
    }
}
