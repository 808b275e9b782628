/*
 * Groups message box contents and display hints; both lists stay null until assigned.
 */
using System.Collections.Generic;

namespace Common
{
    public class MessageBoxContentList
    {
        public List<MessageBoxContent> myMessageBoxList;
        public List<DisplayHint> myDisplayHintList;
        public MessageBoxContentList() { }
    }
}
