/*
 * Data containers in which a DecoratorListList holds DecoratorList entries, each with a list of
 * entity strings and two integer movement settings. Neither constructor creates its lists.
 */
using System.Collections.Generic;

namespace Common
{
    public class DecoratorListList
    {
        public List<DecoratorList> myDecoraters;

        public DecoratorListList()
        {
        }
    }

    public class DecoratorList
    {
        public List<string> myEntities;
        public int myMovementDecoraterType;
        public int myMovementDecorater;

        public DecoratorList()
        {
        }
    }
}
