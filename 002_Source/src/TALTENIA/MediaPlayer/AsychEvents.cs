/*
 * Event argument classes for the media player. ErrorEventArgs carries a message and
 * PlayerMediaEndedEventArgs only a song name. The start, stop and paused args add the Players
 * instance in an internal field. The ready and error args are internal classes holding just the
 * player, plus a state number for errors.
 */
using System;

namespace TALTENIA.MediaPlayer
{
    #region Host Events
    public class ErrorEventArgs : EventArgs
    {
        public String Message;

        public ErrorEventArgs(String AMessage)
        {
            Message = AMessage;
        }
    }
    #endregion

    #region Player Events
    public class PlayerStartEventArgs : EventArgs
    {
        public String TheSong;

        /// <summary>
        /// Internal, so handlers outside the assembly get the song name but cannot reach the
        /// playing object.
        /// </summary>
        internal Players ThePlayer;

        /// <summary>
        /// Create the event args, including the song that is player and the object instance that is doing the playing.
        /// </summary>
        /// <param name="ASong">Song Playing</param>
        /// <param name="APlayer">Player Object</param>
        internal PlayerStartEventArgs(String ASong, Players APlayer)
        {
            TheSong = ASong;
            ThePlayer = APlayer;
        }
    }

    public class PlayerStopEventArgs : EventArgs
    {
        public String TheSong;
        internal Players ThePlayer;

        internal PlayerStopEventArgs(String ASong, Players APlayer)
        {
            TheSong = ASong;
            ThePlayer = APlayer;
        }
    }

    public class PlayerPausedEventArgs : EventArgs
    {
        public String TheSong;
        internal Players ThePlayer;

        internal PlayerPausedEventArgs(String ASong, Players APlayer)
        {
            TheSong = ASong;
            ThePlayer = APlayer;
        }
    }

    /// <summary>
    /// Its constructor is public, unlike those of the start, stop and paused args, so code outside
    /// the assembly can create it.
    /// </summary>
    public class PlayerMediaEndedEventArgs : EventArgs
    {
        public String TheSong;

        public PlayerMediaEndedEventArgs(String ASong)
        {
            TheSong = ASong;
        }
    }

    internal class PlayerReadyEventArgs : EventArgs
    {
        public Players ThePlayer;

        public PlayerReadyEventArgs(Players APlayer)
        {
            ThePlayer = APlayer;
        }
    }

    internal class PlayerErrorEventArgs : EventArgs
    {
        public Players ThePlayer;
        /// <summary>
        /// Passed through unchanged from the constructor; nothing here interprets it.
        /// </summary>
        public int StateNum;

        public PlayerErrorEventArgs(Players APlayer, int AStateNum)
        {
            ThePlayer = APlayer;
            StateNum = AStateNum;
        }
    }
    #endregion
}
