/*
 * Enumerates player states, which of two players, and fade directions.
 */
using Nemesis3D;
using EasyStorage;

namespace TALTENIA.MediaPlayer {
	public enum PlayerStates {
		NULL,
		Stopped,
		Paused,
		Playing,
		Loading,
		Ready,
		Error
	}

	internal enum Players { NULL, Player1, Player2 }

	internal enum FadeStates { In, Out, Down, Up }
}
