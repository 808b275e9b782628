/*
 * Wraps one script string and hands it to ActionExecuter.Eval when executed.
 */
using System;
using Common.Events;

namespace Common.Events
{
    public class Action
    {
        public string myActionString;
        public Action()
        {
        }

        public Action(string aActionString)
        {
            myActionString = aActionString;
        }

        public string GetMyString()
        {
            return myActionString;
        }

        public void Execute()
        {
            // Expects a non-null string; an empty one runs nothing.
            if(myActionString.Length != 0)
            ActionExecuter.Eval(myActionString);
        }

    }
}
