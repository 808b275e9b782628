/*
 * Runs the campaign level-select screen. It loads a fixed list of fourteen level wrappers with
 * their preview images and shows them as columns of two levels, two columns at a time. Mouse, menu
 * input and D-pad move a highlight, page the columns and pick a level. Update drives three phases
 * in turn: a fade-in from black, the interactive main phase, and a fade-out. Drawing happens
 * through the debug renderer during Update; Render draws the menu frame and clears a flag, so only
 * one logic update runs per rendered frame. The selection is stored as a column and a row, from
 * which the level index (column*2+row) and the on-screen slot ((column-base)*2+row) are derived.
 */
using System;
using System.Collections.Generic;
using Common;
using EuphoriaGame.Gui;
using EuphoriaGame.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Nemesis3D;

namespace EuphoriaGame.Modes
{
  /// <summary>
  /// The phase is chosen on each gated Update from myElapsedTime and myIsClosingFlag. Finishing the
  /// fade-out pushes a LevelMode and then a LoadingMode; going back or clicking the close button
  /// pops this mode.
  /// </summary>
  internal class SelectLevelMode : Mode
  {
    /// <summary>
    /// Update sets this and Render clears it. While it is set, Update skips the phase logic, the
    /// D-pad update and the timed effects.
    /// </summary>
    private bool myHasUpdatedFlag;
    private Player.Player myCurrentPlayer;
    /// <summary>
    /// Duration in seconds. It is used both for the fade-in at the start and for the fade-out after
    /// a level is chosen.
    /// </summary>
    private float myColorFadeInTime = 0.6f;
    private Color myFadeInColor = Color.White;
    private Texture2D mySelection;
    /// <summary>
    /// The highest allowed value of myBaseColumn, computed in the constructor from the number of
    /// levels.
    /// </summary>
    private int myBaseMaxSize = 1;
    /// <summary>
    /// Kept index-aligned with myCampaignListName and mySelectionImages: entry i of each list
    /// belongs to the same level.
    /// </summary>
    private List<LevelWrapper> myCampaignList = new List<LevelWrapper>();
    private List<Texture2D> mySelectionImages = new List<Texture2D>();

    private Texture2D myFilledStar;
    private Texture2D myEmptyStar;
    private Texture2D myArrowLeft;
    private Texture2D myArrowRight;
    private Texture2D myArrowLeftMouseOver;
    private Texture2D myArrowRightMouseOver;

    /// <summary>
    /// The four on-screen positions of level previews. Index = visible column * 2 + row, so 0 and 1
    /// form the left column and 2 and 3 the right.
    /// </summary>
    private List<Vector2> myRenderSlots = new List<Vector2>();
    private List<string> myCampaignListName = new List<string>();
    private Vector2 myLeftArrowPosition = new Vector2(89, 483);
    private Vector2 myRightArrowPosition = new Vector2(1736, 490);

    private SpriteFont myFont;
    private Color myTextColor = new Color();
    private float myClosingTime;
    /// <summary>
    /// Set by MainUpdate when a level is committed. Once the fade-in is over, it switches Update
    /// from MainUpdate to ClosingUpdate.
    /// </summary>
    private bool myIsClosingFlag;
    private float myElapsedTime;
    private bool myIsSpeedRunFlag;

    /// <summary>
    /// Index into myCampaignList, recomputed at the end of each MainUpdate as mySelectedColumn * 2
    /// + mySelectedRow.
    /// </summary>
    private int mySelectedLevel;
    private FrontEndBackDropRenderer myFronEndBackDropRenderer;

    private int myBasePosition;
    /// <summary>
    /// The leftmost visible column. D-pad paging can push it one step outside [0, myBaseMaxSize];
    /// it is clamped back at the start of the next MainUpdate.
    /// </summary>
    private int myBaseColumn;
    private int mySelectedColumn;
    private int mySelectedRow;
    private MouseState myLastMouseState;
    /// <summary>
    /// True after the pointer moves and false after any D-pad press. It decides whether a select
    /// acts on the pointer position or on the current highlight.
    /// </summary>
    private bool myMovedByMouse;
    /// <summary>
    /// Index 0..3 into myRenderSlots where the selection highlight is drawn.
    /// </summary>
    private int mySelectedRenderSlot;

    public SelectLevelMode(ContentManager aContent, bool aIsSpeedRunFlag)
    {
      Root.Instance.myTimedEffects.EventClear();

      myCurrentPlayer = Root.Instance.myPlayerHandler.GetCurrentPlayer();
      myFont = aContent.Load<SpriteFont>("gfx//fonts//MainMenuFont");

      mySelection =
          Nemesis3D.Core.Instance.myContent.Load<Texture2D>(@"GFX//gui//FrontEnd//Level Select//level_box_mouseover");


      myArrowLeft = Core.Instance.myContent.Load<Texture2D>(@"GFX\gui\FrontEnd\Level Select\Arrow_left_small");
      myArrowLeftMouseOver = Core.Instance.myContent.Load<Texture2D>(@"GFX\gui\FrontEnd\Level Select\Arrow_left_Big");

      myArrowRight = Core.Instance.myContent.Load<Texture2D>(@"GFX\gui\FrontEnd\Level Select\Arrow_right_small");
      myArrowRightMouseOver = Core.Instance.myContent.Load<Texture2D>(@"GFX\gui\FrontEnd\Level Select\Arrow_right_Big");

      myEmptyStar = Core.Instance.myContent.Load<Texture2D>(@"GFX\gui\FrontEndScreens\small_star");
      myFilledStar = Core.Instance.myContent.Load<Texture2D>(@"GFX\gui\FrontEndScreens\small_star_full");


      Common.Root.Instance.AddGuiTexture(mySelection);
      Common.Root.Instance.AddGuiTexture(myArrowLeft);
      Common.Root.Instance.AddGuiTexture(myArrowRight);
      Common.Root.Instance.AddGuiTexture(myArrowLeftMouseOver);
      Common.Root.Instance.AddGuiTexture(myArrowRightMouseOver);

      myIsSpeedRunFlag = aIsSpeedRunFlag;

      // The order here sets each level's index, column and row. For example, SciFi_Level_05_5 is
      // index 5, so it sits in column 2, row 1.
      myCampaignListName.Add(@"Levels\SciFi_Level_01");
      myCampaignListName.Add(@"Levels\SciFi_Level_02");
      myCampaignListName.Add(@"Levels\SciFi_Level_03");
      myCampaignListName.Add(@"Levels\SciFi_Level_04");
      myCampaignListName.Add(@"Levels\SciFi_Level_05");
      myCampaignListName.Add(@"Levels\SciFi_Level_05_5");
      myCampaignListName.Add(@"Levels\SciFi_Level_06");
      myCampaignListName.Add(@"Levels\Steam_Level_6.5");
      myCampaignListName.Add(@"Levels\SciFi_Level_07");
      myCampaignListName.Add(@"Levels\Steam_Level_08");
      myCampaignListName.Add(@"Levels\Steam_Level_09");
      myCampaignListName.Add(@"Levels\Steam_Level_10");
      myCampaignListName.Add(@"Levels\Steam_Level_11");
      myCampaignListName.Add(@"Levels\Steam_Level_12");

      // With 14 names this gives 14 / 2 - 2 = 5. That makes seven columns (0..6) with two visible
      // at a time, so base column 5 shows columns 5 and 6, which hold levels 10 to 13.
      myBaseMaxSize = myCampaignListName.Count / 2 - 2;


      // Each preview image is loaded from the path stored in the wrapper just loaded, which keeps
      // the three lists aligned by index.
      for (int i = 0; i < myCampaignListName.Count; ++i)
      {
        myCampaignList.Add(Nemesis3D.Core.Instance.myContent.Load<LevelWrapper>(myCampaignListName[i]));
        mySelectionImages.Add(
            Nemesis3D.Core.Instance.myContent.Load<Texture2D>(myCampaignList[i].mySelectionImage));
      }

      // Slots 0 and 1 are the top and bottom of the left visible column.
      myRenderSlots.Add(new Vector2(298, 169));
      myRenderSlots.Add(new Vector2(298, 595));

      // Slots 2 and 3 are the top and bottom of the right visible column.
      myRenderSlots.Add(new Vector2(1016, 169));
      myRenderSlots.Add(new Vector2(1016, 595));

      myTextColor.R = 77;
      myTextColor.G = 211;
      myTextColor.B = 255;
      myTextColor.A = 255;

      // The right button is CLOSE. MainUpdate tests IsOverRightButton to pop this mode on a mouse
      // click.
      myFronEndBackDropRenderer = new FrontEndBackDropRenderer(new Vector2(120, 66),
                                                               LeftButtonType.NONE,
                                                               RightButtonType.CLOSE,
                                                               true);
      Root.Instance.mySongHandler.SetSong(@"Audio\Music\PT_01_fate_horizon");

      // Seeds the last mouse state, so the first MainUpdate only counts real pointer movement as a
      // move.
      myLastMouseState = Mouse.GetState();
    }


    /// <summary>
    /// Restarts the fade-in and clears the closing state. The selection and the base column are
    /// left as they were, so the screen reopens on the last choice.
    /// </summary>
    public void Reset()
    {
      myFadeInColor = Color.White;

      myElapsedTime = 0;
      myClosingTime = 0;
      myIsClosingFlag = false;
    }

    private void RenderStars(int aSlot, int aLevel)
    {
      // Builds the level's file key by repeating the last path segment. For example,
      // Levels\SciFi_Level_01 becomes Levels\SciFi_Level_01\SciFi_Level_01.fbx, because the
      // substring starts at the backslash and keeps it.
      string file = myCampaignListName[aLevel] + myCampaignListName[aLevel].Substring(myCampaignListName[aLevel].LastIndexOf('\\')) + ".fbx";
      LevelState levelState = Root.Instance.myGameState.GetLevelState(file);

      // Nothing is drawn for a level that has not been cleared.
      if (levelState.HasCleared)
      {
        // Three star positions are always drawn: filled ones up to myStarCount and empty ones
        // after that.
        for (int idx = 0; idx < 3; ++idx)
        {
          if (idx < levelState.myStarCount)
          {
            // The X offset is 40 + (star width + 10) * idx. With a 30-pixel star, the stars land
            // 40, 80 and 120 pixels right of the slot, 265 pixels down.
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(
                myRenderSlots[aSlot] + new Vector2(40 + (myFilledStar.Width + 10) * idx, 265),
                new Vector2(myFilledStar.Width, myFilledStar.Height), myFilledStar, myFadeInColor);
          }
          else
          {
            // The empty star is spaced using the filled star's width, so both kinds share the same
            // grid.
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(
                myRenderSlots[aSlot] + new Vector2(40 + (myFilledStar.Width + 10) * idx, 265),
                new Vector2(myEmptyStar.Width, myEmptyStar.Height), myEmptyStar, myFadeInColor);
          }
        }
      }
    }

    /// <summary>
    /// Pushes the same pair that ClosingUpdate pushes, using mySelectedLevel as last computed by
    /// MainUpdate.
    /// </summary>
    public void ReplayCurrentLevel()
    {
      LevelMode game = new LevelMode();
      Root.Instance.myModeStack.Push(game);
      Root.Instance.myModeStack.Push(new LoadingMode(myCampaignList[mySelectedLevel], myIsSpeedRunFlag, true));
    }

    private void EnteringUpdate()
    {
      // Moves from black to white over myColorFadeInTime. At 0.3 s of 0.6 s the amount is 0.5, a
      // mid grey; Math.Min holds it at 1 afterwards.
      myFadeInColor = Color.Lerp(Color.Black, Color.White, Math.Min(1, myElapsedTime / myColorFadeInTime));
      myFronEndBackDropRenderer.Render(myFadeInColor, Vector2.Zero);

      // The highlight image is offset (13, 4) from the slot's corner.
      Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myRenderSlots[mySelectedRenderSlot] + new Vector2(13, 4),
                                                                   new Vector2(mySelection.Width, mySelection.Height),
                                                                   mySelection, myFadeInColor);

      // Walks the two visible columns. idx is the top level of column i and slot is its top slot.
      // For example, with base 2: i = 2 gives idx 4 in slot 0 and idx 5 in slot 1; i = 3 gives idx
      // 6 in slot 2 and idx 7 in slot 3.
      for (int i = myBaseColumn; i < myBaseColumn + 2; ++i)
      {
        int idx = i * 2;
        int slot = (i - myBaseColumn) * 2;

        // Skips slots past the end of the list, which matters when the last column has only one
        // level.
        if (idx < myCampaignList.Count)
        {
          Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(myRenderSlots[slot] + new Vector2(30, -48), myCampaignList[idx].myEnData.myLevelName,
                                                          myFont,
                                                          myTextColor);

          Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myRenderSlots[slot],
                                                                       new Vector2(mySelectionImages[idx].Width,
                                                                                   mySelectionImages[idx].Height),
                                                                       mySelectionImages[idx], myFadeInColor);

          RenderStars(slot, idx);
        }
        ++idx;
        ++slot;
        if (idx < myCampaignList.Count)
        {
          Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(myRenderSlots[slot] + new Vector2(30, -48), myCampaignList[idx].myEnData.myLevelName,
                                                          myFont,
                                                          myTextColor);

          Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myRenderSlots[slot],
                                                                       new Vector2(mySelectionImages[idx].Width,
                                                                                   mySelectionImages[idx].Height),
                                                                       mySelectionImages[idx], myFadeInColor);

          RenderStars(slot, idx);
        }
      }

      // The arrows appear only where paging is possible in that direction. No hover art is drawn
      // in this phase.
      if (myBaseColumn > 0)
      {
        Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myLeftArrowPosition, myArrowLeft, myFadeInColor);
      }

      if (myBaseColumn < myBaseMaxSize)
      {
        Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myRightArrowPosition, myArrowRight, myFadeInColor);
      }
      myFronEndBackDropRenderer.PostRender(myFadeInColor);
    }

    private void MainUpdate(MouseState aMouseState)
    {
      InputState input = Root.Instance.myInputManager.GetState();

      // Converts the window mouse position into the native layout coordinates that the slot and
      // arrow positions use.
      Vector2 renderPos = Core.Instance.myLogicRenderer.myDebugRenderer.ConvertToNative(new Vector2(aMouseState.X,
                                                                                                    aMouseState.Y));

      // Snapshot of the selection, so it can be rolled back at the end if it ends up past the last
      // level.
      int previousSelectedLevel = mySelectedLevel;
      int previousSelectedRow = mySelectedRow;
      int previousSelectedColumn = mySelectedColumn;
      int previousSelectedRenderSlot = mySelectedRenderSlot;

      myFronEndBackDropRenderer.Render(myFadeInColor, new Vector2(aMouseState.X,
                                                                  aMouseState.Y));

      // Also absorbs the -1 or myBaseMaxSize + 1 that D-pad paging can leave behind in the
      // previous frame.
      myBaseColumn = Math.Max(myBaseColumn, 0);
      myBaseColumn = Math.Min(myBaseColumn, myBaseMaxSize);


      Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myRenderSlots[mySelectedRenderSlot] + new Vector2(13, 4),
                                                                   new Vector2(mySelection.Width, mySelection.Height),
                                                                   mySelection, myFadeInColor);



      for (int i = myBaseColumn; i < myBaseColumn + 2; ++i)
      {
        int idx = i * 2;
        int slot = (i - myBaseColumn) * 2;

        if (idx < myCampaignList.Count)
        {
          Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(myRenderSlots[slot] + new Vector2(30, -48), myCampaignList[idx].myEnData.myLevelName,
                                                          myFont,
                                                          myTextColor);

          Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myRenderSlots[slot],
                                                                       new Vector2(mySelectionImages[idx].Width,
                                                                                   mySelectionImages[idx].Height),
                                                                       mySelectionImages[idx], myFadeInColor);
          RenderStars(slot, idx);
        }
        ++idx;
        ++slot;
        if (idx < myCampaignList.Count)
        {
          Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(myRenderSlots[slot] + new Vector2(30, -48), myCampaignList[idx].myEnData.myLevelName,
                                                          myFont,
                                                          myTextColor);

          Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myRenderSlots[slot],
                                                                       new Vector2(mySelectionImages[idx].Width,
                                                                                   mySelectionImages[idx].Height),
                                                                       mySelectionImages[idx], myFadeInColor);

          RenderStars(slot, idx);
        }
      }

      if (input.selectItemInMenu)
      {
        Root.Instance.myAudioManager.PlaySound("PlayerInputSound");
        // The close button is honoured only in mouse mode.
        if (myMovedByMouse == true && myFronEndBackDropRenderer.IsOverRightButton(new Vector2(renderPos.X, renderPos.Y)))
        {
          Root.Instance.myModeStack.Pop();
        }
        else
        {
          // In D-pad mode a select commits the highlighted level at once. In mouse mode, only a
          // click that hits a slot commits.
          myIsClosingFlag = !myMovedByMouse;
          if (myMovedByMouse)
          {
            // The hit rectangle for slot j uses the size of preview image j (levels 0 to 3) for
            // whichever level is shown there.
            for (int j = 0; j < 4; ++j)
            {
              Rectangle pos = new Rectangle((int)myRenderSlots[j].X, (int)myRenderSlots[j].Y,
                                            mySelectionImages[j].Width, mySelectionImages[j].Height);

              if (pos.Contains((int)renderPos.X, (int)renderPos.Y))
              {
                mySelectedRenderSlot = j;
                // For example, a hit on slot 3 with base column 2 selects row 1, column 3.
                mySelectedRow = j % 2;
                mySelectedColumn = myBaseColumn + j / 2;

                myIsClosingFlag = true;
              }
            }

            Rectangle leftPos = new Rectangle((int)myLeftArrowPosition.X, (int)myLeftArrowPosition.Y,
                                              myArrowLeft.Width, myArrowLeft.Height);

            // A left-arrow click pages one column and moves the selected column with it, so the
            // highlight stays in the same slot. It also clears the closing flag, so the click does
            // not start a level.
            if (myBaseColumn > 0 && leftPos.Contains((int)renderPos.X, (int)renderPos.Y))
            {
              // Draws the larger hover arrow centred on the small one by shifting it back half the
              // size difference. If the big arrow is 60 wide and the small one 40, it is drawn 10
              // pixels further left.
              Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myLeftArrowPosition - new Vector2(
                                                                                     (myArrowLeftMouseOver.Width -
                                                                                      myArrowLeft.Width) / 2,
                                                                                     (myArrowLeftMouseOver.Height -
                                                                                      myArrowLeft.Height) / 2),
                                                                                 myArrowLeftMouseOver, myFadeInColor);
              myIsClosingFlag = false;

              --myBaseColumn;
              --mySelectedColumn;
            }

            // The right-arrow click mirrors the left-arrow case: one column right, with the
            // selection moving along.
            if (myBaseColumn < myBaseMaxSize)
            {
              Rectangle rightPos = new Rectangle((int)myRightArrowPosition.X, (int)myRightArrowPosition.Y,
                                                 myArrowRight.Width, myArrowRight.Height);

              if (rightPos.Contains((int)renderPos.X, (int)renderPos.Y))
              {
                Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myRightArrowPosition - new Vector2(
                                                                                      (myArrowRightMouseOver.Width -
                                                                                       myArrowRight.Width) / 2,
                                                                                      (myArrowRightMouseOver.Height -
                                                                                       myArrowRight.Height) / 2),
                                                                                  myArrowRightMouseOver, myFadeInColor);
                myIsClosingFlag = false;

                ++myBaseColumn;
                ++mySelectedColumn;
              }
            }
          }
        }
      }


      // Back pops this mode whatever else happened this frame.
      if (input.goBackInMenu)
      {
        Root.Instance.myAudioManager.PlaySound("PlayerInputSound");
        Root.Instance.myModeStack.Pop();
      }

      renderPos = Core.Instance.myLogicRenderer.myDebugRenderer.ConvertToNative(new Vector2(aMouseState.X,
                                                                                            aMouseState.Y));

      // Hovering changes the selection only when the pointer actually moves. A still pointer
      // therefore does not undo D-pad moves.
      if (myLastMouseState.X != aMouseState.X || myLastMouseState.Y != aMouseState.Y)
      {
        for (int j = 0; j < 4; ++j)
        {
          Rectangle pos = new Rectangle((int)myRenderSlots[j].X, (int)myRenderSlots[j].Y,
                                        mySelectionImages[j].Width, mySelectionImages[j].Height);

          if (pos.Contains((int)renderPos.X, (int)renderPos.Y))
          {
            mySelectedRenderSlot = j;
            mySelectedRow = j % 2;
            mySelectedColumn = myBaseColumn + j / 2;
          }
        }
        // Switches to mouse mode even when the pointer is not over any slot.
        myMovedByMouse = true;
      }

      // The arrows are redrawn with hover art whenever the pointer is over them, in either input
      // mode.
      Rectangle leftPosition = new Rectangle((int)myLeftArrowPosition.X, (int)myLeftArrowPosition.Y,
                                             myArrowLeft.Width, myArrowLeft.Height);

      if (myBaseColumn > 0)
      {
        if (leftPosition.Contains((int)renderPos.X, (int)renderPos.Y))
        {
          Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myLeftArrowPosition - new Vector2(
                                                                                (myArrowLeftMouseOver.Width -
                                                                                 myArrowLeft.Width) / 2,
                                                                                (myArrowLeftMouseOver.Height -
                                                                                 myArrowLeft.Height) / 2)
                                                                            , myArrowLeftMouseOver, myFadeInColor);
        }
        else
        {
          Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myLeftArrowPosition, myArrowLeft, myFadeInColor);
        }
      }

      if (myBaseColumn < myBaseMaxSize)
      {
        Rectangle rightPos = new Rectangle((int)myRightArrowPosition.X, (int)myRightArrowPosition.Y,
                                           myArrowRight.Width, myArrowRight.Height);

        if (rightPos.Contains((int)renderPos.X, (int)renderPos.Y))
        {
          Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myRightArrowPosition - new Vector2(
                                                                                (myArrowRightMouseOver.Width -
                                                                                 myArrowRight.Width) / 2,
                                                                                (myArrowRightMouseOver.Height -
                                                                                 myArrowRight.Height) / 2),
                                                                            myArrowRightMouseOver, myFadeInColor);
        }
        else
        {
          Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myRightArrowPosition, myArrowRight, myFadeInColor);
        }
      }

      // Down and Up only toggle between row 0 and row 1 of the current column.
      if (Root.Instance.myDPADHandler.DownPressed())
      {
        Root.Instance.myAudioManager.PlaySound("PlayerInputSound");
        if (mySelectedRow == 0)
        {
          ++mySelectedRow;
        }
        myMovedByMouse = false;
      }

      if (Root.Instance.myDPADHandler.UpPressed())
      {
        Root.Instance.myAudioManager.PlaySound("PlayerInputSound");
        if (mySelectedRow == 1)
        {
          --mySelectedRow;
        }
        myMovedByMouse = false;
      }

      // With base 2 and column 3, Left gives column 2; the difference is 0, so base becomes 1 and
      // the selection shows in the right column. From base 0 and column 1 it gives column 0 and
      // base -1, which the next MainUpdate clamps to 0.
      if (Root.Instance.myDPADHandler.LeftPressed())
      {
        Root.Instance.myAudioManager.PlaySound("PlayerInputSound");
        if (mySelectedColumn > 0)
        {
          --mySelectedColumn;

          if (mySelectedColumn - myBaseColumn <= 0)
          {
            --myBaseColumn;
          }
        }
        myMovedByMouse = false;
      }

      if (Root.Instance.myDPADHandler.RightPressed())
      {
        Root.Instance.myAudioManager.PlaySound("PlayerInputSound");
        // The limit myBaseMaxSize + 1 is the last column (6). With base 2 and column 2, Right
        // gives column 3 and base 3, so the selection shows in the left column.
        if (mySelectedColumn < myBaseMaxSize + 1)
        {
          ++mySelectedColumn;

          if (mySelectedColumn - myBaseColumn > 0)
          {
            ++myBaseColumn;
          }
        }
        myMovedByMouse = false;
      }

      mySelectedLevel = mySelectedColumn * 2 + mySelectedRow;

      // Rolls the selection back if it points past the last level. myBaseColumn is not rolled
      // back.
      if (mySelectedLevel >= myCampaignList.Count)
      {
        mySelectedLevel = previousSelectedLevel;
        mySelectedRow = previousSelectedRow;
        mySelectedColumn = previousSelectedColumn;
        mySelectedRenderSlot = previousSelectedRenderSlot;
      }
      else
      {
        // For example, column 4 with base 3 and row 0 gives slot 2, the top of the right column.
        mySelectedRenderSlot = (mySelectedColumn - myBaseColumn) * 2 + mySelectedRow;
      }

      myFronEndBackDropRenderer.PostRender(myFadeInColor);
    }

    private void ClosingUpdate(float aElapsedTime)
    {
      // Counts only during the closing phase. Reset zeroes it.
      myClosingTime += aElapsedTime;


      // Goes from white to black over myColorFadeInTime, reaching black at 0.6 s.
      myFadeInColor = Color.Lerp(Color.White, Color.Black,
                                 Math.Max(0, myClosingTime / myColorFadeInTime));

      Color textfadeOutColor = Color.Lerp(myTextColor, Color.Black,
                                          Math.Max(0, myClosingTime / myColorFadeInTime));

      // This ramp stays at 0 until 4/5 of the fade time (0.48 s) and reaches 1 at 0.6 s.
      Color imageFadeOutColor = Color.Lerp(Color.White, Color.Black,
                                           Math.Max(0, (myClosingTime - myColorFadeInTime * 4.0f / 5.0f) /
                                           (myColorFadeInTime / 5.0f)));

      // Runs on each ClosingUpdate after the fade time has passed, for as long as this mode keeps
      // being updated. The LoadingMode is pushed after the LevelMode.
      if (myClosingTime > myColorFadeInTime)
      {
        LevelMode game = new LevelMode();
        Root.Instance.myModeStack.Push(game);

        Root.Instance.myModeStack.Push(new LoadingMode(myCampaignList[mySelectedLevel], myIsSpeedRunFlag, true));
      }

      myFronEndBackDropRenderer.Render(myFadeInColor, Vector2.Zero);
      Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myRenderSlots[mySelectedRenderSlot] + new Vector2(13, 4),
                                                                   new Vector2(mySelection.Width, mySelection.Height),
                                                                   mySelection, myFadeInColor);


      for (int i = myBaseColumn; i < myBaseColumn + 2; ++i)
      {
        int idx = i * 2;
        int slot = (i - myBaseColumn) * 2;

        if (idx < myCampaignList.Count)
        {
          // Both branches use the same text colour and fade colour, so the chosen level fades
          // along with the others.
          if (idx == mySelectedLevel)
          {
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(myRenderSlots[slot] + new Vector2(30, -48), myCampaignList[idx].myEnData.myLevelName,
                                                            myFont,
                                                            myTextColor);

            Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myRenderSlots[slot],
                                                                         new Vector2(mySelectionImages[idx].Width,
                                                                                     mySelectionImages[idx].Height),
                                                                         mySelectionImages[idx], myFadeInColor);

            RenderStars(slot, idx);
          }
          else
          {
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(myRenderSlots[slot] + new Vector2(30, -48), myCampaignList[idx].myEnData.myLevelName,
                                                            myFont,
                                                            myTextColor);

            Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myRenderSlots[slot],
                                                                         new Vector2(mySelectionImages[idx].Width,
                                                                                     mySelectionImages[idx].Height),
                                                                         mySelectionImages[idx], myFadeInColor);

            RenderStars(slot, idx);
          }
        }

        ++idx;
        ++slot;

        if (idx < myCampaignList.Count)
        {
          if (idx == mySelectedLevel)
          {
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(myRenderSlots[slot] + new Vector2(30, -48), myCampaignList[idx].myEnData.myLevelName,
                                                            myFont,
                                                            myTextColor);

            Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myRenderSlots[slot],
                                                                         new Vector2(mySelectionImages[idx].Width,
                                                                                     mySelectionImages[idx].Height),
                                                                         mySelectionImages[idx], myFadeInColor);

            RenderStars(slot, idx);
          }
          else
          {
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(myRenderSlots[slot] + new Vector2(30, -48), myCampaignList[idx].myEnData.myLevelName,
                                                            myFont,
                                                            myTextColor);

            Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myRenderSlots[slot],
                                                                         new Vector2(mySelectionImages[idx].Width,
                                                                                     mySelectionImages[idx].Height),
                                                                         mySelectionImages[idx], myFadeInColor);

            RenderStars(slot, idx);
          }
        }
      }

      if (myBaseColumn > 0)
      {
        Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myLeftArrowPosition, myArrowLeft, myFadeInColor);
      }

      if (myBaseColumn < myBaseMaxSize)
      {
        Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myRightArrowPosition, myArrowRight, myFadeInColor);
      }

      myFronEndBackDropRenderer.PostRender(myFadeInColor);
    }

    public void Update(GameTime gameTime)
    {
      // Switches to the front-end resolution scale before any drawing. CalculateResolutionScale at
      // the end of the gated block switches back.
      Core.Instance.myLogicRenderer.myDebugRenderer.CalculateResolutionScaleFrontEnd();
      // The input manager is advanced on every call, including calls where the gate skips the
      // rest.
      Root.Instance.myInputManager.Update((float)gameTime.ElapsedGameTime.TotalSeconds, false);

      MouseState mouseState = Mouse.GetState();

      if (!myHasUpdatedFlag)
      {
        myHasUpdatedFlag = true;
        // Frame time in seconds, computed from milliseconds.
        float elapsedTime = (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000.0f;

        myElapsedTime += elapsedTime;
        // The D-pad handler is advanced once per rendered frame, alongside the MainUpdate that
        // reads its presses.
        Root.Instance.myDPADHandler.Update(elapsedTime);

        // The first myColorFadeInTime seconds always run the fade-in, whatever the closing flag
        // says.
        if (myElapsedTime < myColorFadeInTime)
        {
          EnteringUpdate();
        }
        else if (myIsClosingFlag == false)
        {
          MainUpdate(mouseState);
        }
        else
        {
          ClosingUpdate(elapsedTime);
        }

        // Stored for the pointer-movement test in the next MainUpdate.
        myLastMouseState = mouseState;
        Root.Instance.myTimedEffects.Update((float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000.0f);
        Core.Instance.myLogicRenderer.myDebugRenderer.CalculateResolutionScale();
      }
    }

    public void ModeFinished()
    {
      Root.Instance.myModeStack.Pop();
    }

    public void Render(GameTime gameTime)
    {
      float elapsedTime = (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000.0f;
      Core.Instance.myLogicRenderer.myDebugRenderer.CalculateResolutionScaleFrontEnd();
      // Draws the frame in menu mode using the front-end scale, then restores the normal scale.
      Core.Instance.myLogicRenderer.RenderFrame(null, null, elapsedTime, RenderingType.MENU, CullingType.PORTALS);
      Core.Instance.myLogicRenderer.myDebugRenderer.CalculateResolutionScale();

      // Re-opens the gate so that the next Update runs the phase logic again.
      myHasUpdatedFlag = false;
    }
  }
}
