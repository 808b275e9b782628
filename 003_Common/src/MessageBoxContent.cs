/*
 * Data for one message box: an event ID, a head image name and its messages.
 */
namespace Common
{
    using System.Collections.Generic;

    public class MessageBoxContent
    {
        public string myEventID;
        public string myHeadImage;
        public List<DisplayMessage> myMessageList;
        public MessageBoxContent()
        { }
    }
}
