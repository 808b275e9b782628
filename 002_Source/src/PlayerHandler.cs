/*
 * Holds up to four players, one per PlayerIndex slot, and hands out the one chosen by
 * PlayerSelect, creating it on first request.
 */
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;
using EuphoriaGame.Player;

namespace EuphoriaGame
{
    public class PlayerHandler
    {
        private bool signInComplete;
        private Player.Player[] myPlayers = new Player.Player[4];
        /// <summary>
        /// Starts at -1, meaning none chosen; GetCurrentPlayer needs PlayerSelect to have been
        /// called with a value from 0 to 3.
        /// </summary>
        private int mySignedInPlayer = -1;

        public PlayerHandler()
        {}

        public void ClearAvatars()
        {}

        public void PlayerSelect(int aPlayer)
        {
            mySignedInPlayer = aPlayer;
        }

        /// <summary>
        /// Maps PlayerIndex One to Four onto 0 to 3; any other value falls through to 3.
        /// </summary>
        private int GetIdFromPlayerIndex(PlayerIndex aIndex)
        {
            if (aIndex == PlayerIndex.One)
            {
                return 0;
            }
            if (aIndex == PlayerIndex.Two)
            {
                return 1;
            }
            if (aIndex == PlayerIndex.Three)
            {
                return 2;
            }
            return 3;  
        }

        // get player based on who is the currentlu signed in (Singleplayer only)
        public Player.Player GetCurrentPlayer()
        {
            // Created lazily: slot 2 becomes a Player for PlayerIndex.Three the first time it is
            // asked for, and that same instance is returned afterwards.
            if (myPlayers[mySignedInPlayer] == null)
            {
                if (mySignedInPlayer == 0)
                {
                    myPlayers[mySignedInPlayer] = new Player.Player(PlayerIndex.One);
                }
                if (mySignedInPlayer == 1)
                {
                    myPlayers[mySignedInPlayer] = new Player.Player(PlayerIndex.Two);
                }
                if (mySignedInPlayer == 2)
                {
                    myPlayers[mySignedInPlayer] = new Player.Player(PlayerIndex.Three);
                }
                if (mySignedInPlayer == 3)
                {
                    myPlayers[mySignedInPlayer] = new Player.Player(PlayerIndex.Four);
                }
            }
            return myPlayers[mySignedInPlayer];
        }
    }
}
