/*
 * Turns one loaded journal record into a scaled model placed in the logic scene, and keeps its
 * position, read flag and enabled flag for the journal manager to test against.
 */
using Microsoft.Xna.Framework;
using EuphoriaGame;
using Common;
using Nemesis3D;


namespace EuphoriaGame.Journals
{
    public class Journal
    {
        public JournalData myJournalData;
        public Instance myRenderInstance;
        public bool myHasBeenRead;
        public Vector3 myPosition;
        public bool myEnabled;

        public Journal(Common.JournalData someJournalData)
        {
            myJournalData = someJournalData;
            myHasBeenRead = false;

            myPosition = new Vector3(someJournalData.myPositionX, someJournalData.myPositionY, someJournalData.myPositionZ);

            // The scale of 2.5 is applied before the translation, so the model grows about its own
            // origin and then moves to the record's position.
            myRenderInstance = new Instance(ModelFactory.LoadModel(myJournalData.myModel).myModelNode, Matrix.CreateScale(2.5f) * Matrix.CreateTranslation(myPosition), myJournalData.myName, null);
            Core.Instance.myLogicRenderer.myScene.AddInstance(myRenderInstance, true);

         
            myEnabled = true;

        }

    }
}
