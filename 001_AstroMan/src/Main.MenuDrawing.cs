/*
 * Draws the screen-space overlay layer. CurrentLevelIndex picks one base scene: timed slide-in
 * pictures and a counting stat summary at -5, rotating logo layers at -3, a planet info panel at
 * -2, or the heart and energy bar at zero and above or at -4. State-independent overlays are then
 * drawn in a fixed order: intro message, advice, demo notice, main menu, fade rectangle, boss hint
 * and save/load tags. DrawMainMenu lays out the ship status and menu panel and calls DrawSubMenu
 * when a sub-menu mode is set. FadeToBlack draws nothing; it only resets the fade fields whose
 * FadeToBlackAlpha DrawGUI reads.
 */
using System;
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Quail2D;

namespace AstroMan
{
    public partial class Main : Game
    {
        /// <summary>
        /// Each block sets Display.Transform itself before drawing, because the previous block may
        /// leave a moved or scaled transform behind. Later blocks are drawn after earlier ones, so
        /// the fade rectangle covers the HUD and menu, and the tags come after everything.
        /// </summary>
        protected void DrawGUI(cTransform Transform, object Item)
        {
            if(CurrentLevelIndex==-5)
            {
                Display.Transform = cTransform.Default;
                Display.LocalLocation = Vector2.Zero;

                // Every slide position below is a function of this one clock. It is read from the
                // first EndingShip, so that collection must exist and hold at least one object
                // while the index is -5.
                float time = (Core.GameObjects.GameObjectCollections[typeof(EndingShip)] as cGameObjectCollection<EndingShip>).GameObjectsList[0].ActionTime;

                cSprite spriteObj;
                
                spriteObj = new cSprite();
                // The x position has three phases: an ease-out parabola, a hold, then a linear
                // exit. Traced: at time 1.5 the term is (1-0)^2 = 1, so x = -200; at 2.25 it is 0,
                // so x = 400; it holds 400 until 3.25, then moves right 1200 per second. Before
                // 1.5 the parabola gives far negative values (time 0 gives -5000), which keeps the
                // picture off to the left.
                spriteObj.Init(EndPicsSheet, time<2.25f ? -200f + (1f-(float)Math.Pow(1f-(time-1.5f)/0.75f,2)) * 600f : time<3.25f ? 400f : 400f + (time-3.25f) * 1200f, 200f, 0);
                spriteObj.Draw();

                spriteObj = new cSprite();
                // Same curve shifted by 2.5 seconds (enters from 4.0, holds 4.75 to 6.25) and
                // drawn at y 500 with frame 1.
                spriteObj.Init(EndPicsSheet, time<4.75f ? -200f + (1f-(float)Math.Pow(1f-(time-4)/0.75f,2)) * 600f : time<6.25f ? 400f : 400f + (time-6.25f) * 1200f, 500f, 1);
                spriteObj.Draw();
                
                spriteObj = new cSprite();
                // The credits frames use a wider swing, from -350 to 600, so 950 replaces 600 as
                // the multiplier. Each frame starts 2.5 seconds after the previous one, at rows
                // 200, 350 and 500.
                spriteObj.Init(CreditsSheet, time<11.75f ? -350f + (1f-(float)Math.Pow(1f-(time-11)/0.75f,2)) * 950f : time<13f ? 600f : 600f + (time-13f) * 1200f, 200f, 0);
                spriteObj.Draw();

                spriteObj = new cSprite();
                spriteObj.Init(CreditsSheet, time<14.25f ? -350f + (1f-(float)Math.Pow(1f-(time-13.5f)/0.75f,2)) * 950f : time<15.5f ? 600f : 600f + (time-15.5f) * 1200f, 350f, 1);
                spriteObj.Draw();

                spriteObj = new cSprite();
                spriteObj.Init(CreditsSheet, time<16.75f ? -350f + (1f-(float)Math.Pow(1f-(time-16)/0.75f,2)) * 950f : time<18f ? 600f : 600f + (time-18f) * 1200f, 500f, 2);
                spriteObj.Draw();

                if(time>=19f)
                {
                    // Two ramps run here. The alpha goes from 0 to 1 over seconds 19 to 20.
                    // shadeAmt goes from 0 to 1 over seconds 20 to 23 and scales every figure, so
                    // the numbers count up. For example, at time 21.5 shadeAmt is 0.5, so 10
                    // deaths shows as 5.
                    Color shadeColor = new Color(1f, 1f, 1f, Math.Min(time-19,1f));
                    float shadeAmt = MathHelper.Clamp((time-20)/3f,0f,1f);

                    spriteObj = new cSprite();
                    spriteObj.Init(MissionReportSheet, 640f,360f);
                    spriteObj.TintColor = shadeColor;
                    spriteObj.Draw();
                    Display.DrawText("CONGRATULATIONS!", MainMenuFont, new Vector2(640f,195f),shadeColor,eHorzTextAlign.Center,eVertTextAlign.Bottom,new Vector2(2f));
                    Display.DrawText("Thank You for Playing", MainMenuFont, new Vector2(640f,505f),shadeColor,eHorzTextAlign.Center,eVertTextAlign.Top,new Vector2(1.25f));
                    Display.DrawText("press start to continue", MainMenuFont, new Vector2(640f,575f),shadeColor,eHorzTextAlign.Center,eVertTextAlign.Top,Vector2.One);

                    Display.DrawText("damage taken:", MainMenuFont, new Vector2(640f,285f),shadeColor,eHorzTextAlign.Right,eVertTextAlign.Top,new Vector2(0.9f));
                    // Each label is right-aligned at x 640 and its value is left-aligned at x 655,
                    // giving a 15-unit gap at the centre line.
                    int damageTakenTotal = (int)(PlayerStats.TotalDamageTaken*shadeAmt);
                    Display.DrawText(damageTakenTotal.ToString("N0",CultureInfo.InvariantCulture), MainMenuFont, new Vector2(655f,285f),shadeColor,eHorzTextAlign.Left,eVertTextAlign.Top,new Vector2(0.9f));

                    Display.DrawText("deaths:", MainMenuFont, new Vector2(640f,310f),shadeColor,eHorzTextAlign.Right,eVertTextAlign.Top,new Vector2(0.9f));
                    int deathsTotal = (int)(PlayerStats.Deaths*shadeAmt);
                    Display.DrawText(deathsTotal.ToString("N0",CultureInfo.InvariantCulture), MainMenuFont, new Vector2(655f,310f),shadeColor,eHorzTextAlign.Left,eVertTextAlign.Top,new Vector2(0.9f));

                    // The time is truncated to whole seconds before scaling. For example, 3725
                    // seconds splits into 1 hour, 2 minutes and 5 seconds and prints as "1:02:05".
                    // Hours are not padded.
                    int timeTotal = (int)((int)PlayerStats.TotalTimeSpent*shadeAmt);
                    int timeHours = timeTotal/60/60;
                    int timeMinutes = (timeTotal/60)%60;
                    int timeSeconds = timeTotal%60;
                    Display.DrawText("total time:", MainMenuFont, new Vector2(640f,335f),shadeColor,eHorzTextAlign.Right,eVertTextAlign.Top,new Vector2(0.9f));
                    Display.DrawText(String.Format(CultureInfo.InvariantCulture,"{0:D}:{1:D2}:{2:D2}",timeHours,timeMinutes,timeSeconds), MainMenuFont, new Vector2(655f,335f),shadeColor,eHorzTextAlign.Left,eVertTextAlign.Top,new Vector2(0.9f));

                    Display.DrawText("items:", MainMenuFont, new Vector2(640f,360f),shadeColor,eHorzTextAlign.Right,eVertTextAlign.Top,new Vector2(0.9f));
                    int itemsPercentTotal = (int)(PlayerStats.ItemsCollectedPercent*shadeAmt);
                    Display.DrawText(itemsPercentTotal.ToString(CultureInfo.InvariantCulture)+"%", MainMenuFont, new Vector2(655f,360f),shadeColor,eHorzTextAlign.Left,eVertTextAlign.Top,new Vector2(0.9f));

                    Display.DrawText("score:", MainMenuFont, new Vector2(640f,410f),shadeColor,eHorzTextAlign.Right,eVertTextAlign.Top,new Vector2(1f));
                    // Score = (items% × 1000 + a time bonus) × a penalty factor × a difficulty
                    // factor. The time bonus is 100000 minus 12500 per hour, floored at 0, so it
                    // is gone after 8 hours. The penalty is 1 - (deaths × 1.25 + damage ×
                    // 0.1)/100, floored at 0.25. Each difficulty step removes 25%. Example: 100%,
                    // 7200 s, 4 deaths, 50 damage, difficulty 0 gives (100000 + 75000) × 0.9 × 1 =
                    // 157500.
                    int scoreTotal = (int)((PlayerStats.ItemsCollectedPercent*1000 + Math.Max((int)(100000-(int)PlayerStats.TotalTimeSpent/3600f*12500f),0))*Math.Max(1f-((float)PlayerStats.Deaths*1.25f + (float)PlayerStats.TotalDamageTaken*0.1f)/100f,0.25f)*(1-((int)PlayerStats.GameDifficulty*0.25f)));
                    Display.DrawText(((int)(scoreTotal*shadeAmt)).ToString("N0",CultureInfo.InvariantCulture), MainMenuFont, new Vector2(655f,410f),shadeColor,eHorzTextAlign.Left,eVertTextAlign.Top,new Vector2(1f));
                }
            }
            else if(CurrentLevelIndex==-3)
            {
                // The transform is offset by -640,-360 and the sprites sit at 0,0, so the three
                // logo layers share one anchor. Frame 1 is static. Frame 0 turns from -30 at +12.5
                // per unit of SplashScreenTime. Frame 2 turns the other way at 9 per unit.
                Display.Transform = cTransform.Default.Move(-640,-360);
                Display.LocalLocation = Vector2.Zero;
                
                cSprite s2;
                s2=new cSprite();s2.Init(QuailLogoSheet, 0f,0f, 1);s2.Draw();
                s2=new cSprite();s2.Init(QuailLogoSheet, 0f,0f, 0);s2.SpriteTransform.Rotation = -30f+SplashScreenTime*12.5f;s2.Draw();
                s2=new cSprite();s2.Init(QuailLogoSheet, 0f,0f, 2);s2.SpriteTransform.Rotation = -SplashScreenTime*9f;s2.Draw();
            }
            else if(CurrentLevelIndex==-2)
            {
                // A negative ActiveMapPlanetIndex skips the panel. Otherwise the index must be
                // valid for MapPlanetCollection.
                if(ActiveMapPlanetIndex>=0)
                {
                    Display.Transform = cTransform.Default.Move(-310,-532);
                    cSprite warpDriveScreen = new cSprite();warpDriveScreen.Init(PlanetInfoSheet, 0f,0f, 0);warpDriveScreen.Draw();
                    
                    MapPlanet planet = MapPlanetCollection.GameObjectsList[ActiveMapPlanetIndex];
                    // The picture frame is offset by PlanetNumber (frames start at 1) and the
                    // minimap frame by PlanetType (frames start at 13). The shades and the cleared
                    // overlay are stacked on top, in draw order.
                    cSprite planetView = new cSprite();planetView.Init(PlanetInfoSheet, 0f,0f, 1+planet.PlanetNumber);planetView.Draw();
                    cSprite dropShade = new cSprite();dropShade.Init(PlanetInfoSheet, 0f,0f, 10);dropShade.Draw();
                    cSprite topShade = new cSprite();topShade.Init(PlanetInfoSheet, 0f,0f, 11);topShade.Draw();

                    if(PlayerStats.LevelCleared[planet.PlanetNumber])
                    {
                        cSprite clearedView = new cSprite();clearedView.Init(PlanetInfoSheet, 0f,0f, 12);clearedView.Draw();
                    }

                    cSprite minimapView = new cSprite();minimapView.Init(PlanetInfoSheet, 0f,0f, 13+(int)planet.PlanetType);
                    minimapView.Draw();

                    // The item strip is drawn only when PlayerStats.Scanner is set. It is placed
                    // 67 units below the panel, and each marker frame (17 to 19) is added only
                    // when the planet's matching count is above zero.
                    if(PlayerStats.Scanner)
                    {
                        cSprite itemsPartsHeartsView = new cSprite();itemsPartsHeartsView.Init(PlanetInfoSheet, 0f,67f, 16);itemsPartsHeartsView.Draw();
                        if(PlayerStats.LevelItemCount[planet.PlanetNumber].Items>0)
                        {
                            itemsPartsHeartsView = new cSprite();itemsPartsHeartsView.Init(PlanetInfoSheet, 0f,67f, 17);itemsPartsHeartsView.Draw();
                        }
                        if(PlayerStats.LevelItemCount[planet.PlanetNumber].ShipParts>0)
                        {
                            itemsPartsHeartsView = new cSprite();itemsPartsHeartsView.Init(PlanetInfoSheet, 0f,67f, 18);itemsPartsHeartsView.Draw();
                        }
                        if(PlayerStats.LevelItemCount[planet.PlanetNumber].Hearts>0)
                        {
                            itemsPartsHeartsView = new cSprite();itemsPartsHeartsView.Init(PlanetInfoSheet, 0f,67f, 19);itemsPartsHeartsView.Draw();
                        }
                    }
                }
            }
            else if(CurrentLevelIndex>=0 || CurrentLevelIndex==-4)
            {
                float scale = 1.4f;
                // The HUD is scaled by 1.4 and the offset is pre-divided so the scaled result
                // lands where intended. Traced: x = -151/1.4 - 0.4 × 10 ≈ -111.86, and y = -90/1.4
                // - 4 ≈ -68.29.
                Display.Transform = cTransform.Default.Move(-151/scale-(scale-1)*10,-90/scale-(scale-1)*10).Resize(scale,scale);

                cSprite spriteObjTemp;
                // The bar width grows with the heart count. For example, 3 hearts give 10 + 4 × 22
                // + 16 = 114, which stretches the bar by 114/46 ≈ 2.48. The remainder gives the
                // leftover quarters: 6 quarter hearts leave 2.
                int extraQuarters = PlayerStats.QuarterHearts%4;
                int healthBarWidth = 10+((PlayerStats.Hearts+1)*22+16);
                int energyBarWidth = 65;

                spriteObjTemp = new cSprite();
                spriteObjTemp.Init(PlayerStatsSheet);
                spriteObjTemp.SpriteTransform.Origin = new Vector2(0,0);
                // This frame sprite is set up first but drawn last, so it sits above the bars,
                // hearts and text.
                spriteObjTemp.RunAnimation(3);
                
                cSprite healthBar = new cSprite();
                healthBar.Init(PlayerStatsSheet);
                healthBar.SpriteTransform.Scale.X = healthBarWidth/46f;
                healthBar.SpriteTransform.Origin = new Vector2(37,-9);
                healthBar.RunAnimation(4);
                
                cSprite energyBar = new cSprite();
                energyBar.Init(PlayerStatsSheet);
                energyBar.SpriteTransform.Scale.X = energyBarWidth/46f;
                energyBar.SpriteTransform.Origin = new Vector2(37,9);
                energyBar.RunAnimation(4);

                cSprite capBar = new cSprite();
                capBar.Init(PlayerStatsSheet);
                // The cap origins add each bar's width, so the end caps follow the bar length as
                // hearts are added.
                capBar.SpriteTransform.Origin = new Vector2(18+healthBarWidth,-9);
                capBar.RunAnimation(5);

                cSprite capBarGreen = new cSprite();
                capBarGreen.Init(PlayerStatsSheet);
                capBarGreen.SpriteTransform.Origin = new Vector2(18+energyBarWidth,9);
                capBarGreen.RunAnimation(5);

                cSprite lowEnergyHeart = new cSprite();
                lowEnergyHeart.Init(PlayerStatsSheet);
                lowEnergyHeart.SpriteTransform.Origin = new Vector2(30,7);
                lowEnergyHeart.RunAnimation(8);

                healthBar.Draw();
                // Hearts are placed 22 units apart starting at 33. The loop draws one per
                // PlayerStats.Hearts, whatever the current health is.
                for(int i=0;i<PlayerStats.Hearts;++i)
                {
                    cSprite heartSprite = new cSprite();
                    heartSprite.Init(PlayerStatsSheet);
                    heartSprite.SpriteTransform.Origin = new Vector2(33+i*22,-9);
                    int heartAnim;
                    // A heart at or beyond Health shows the partial frame 60 + QuarterHealth%4
                    // only when it is exactly the Health index and a remainder exists. When that
                    // partial heart is the first one, it blinks: it shows only during the first
                    // 0.25 s of each 0.5 s. Otherwise frame 6 is used. For example, Health 2 and
                    // QuarterHealth 9 give heart 2 frame 61.
                    if(i>=PlayerStats.Health)
                        heartAnim = (i==PlayerStats.Health && PlayerStats.QuarterHealth%4!=0 && (i>0 || (Core.DrawTime.TotalGameTime.TotalSeconds%0.5)<0.25)) ? 60+PlayerStats.QuarterHealth%4 : 6;
                    else
                        heartAnim = (PlayerStats.QuarterHealth==4 && !((Core.DrawTime.TotalGameTime.TotalSeconds%0.5)<0.25)) ? 6 : 7;
                    heartSprite.RunAnimation(heartAnim);
                    heartSprite.Draw();
                }
                cSprite capHeart = new cSprite();
                capHeart.Init(PlayerStatsSheet);
                // The end cap is placed 3 units before the next heart slot, and the extra-quarter
                // heart 16 units after it.
                capHeart.SpriteTransform.Origin = new Vector2(33+PlayerStats.Hearts*22-3,-9);
                capHeart.RunAnimation(66);
                capHeart.Draw();
                if(extraQuarters>0)
                {
                    cSprite extraQuartersHeart = new cSprite();
                    extraQuartersHeart.Init(PlayerStatsSheet);
                    extraQuartersHeart.SpriteTransform.Origin = new Vector2(33+PlayerStats.Hearts*22+16,-9);
                    // Quarter counts map to frames: 1 gives 58, 2 gives 59, 3 gives 60. Zero is
                    // skipped by the test above.
                    extraQuartersHeart.RunAnimation(extraQuarters<=1 ? 58 : extraQuarters==2 ? 59 : 60);
                    extraQuartersHeart.Draw();
                }
                energyBar.Draw();
                lowEnergyHeart.Draw();

                // Positive energy prints as "x" plus the amount, and zero or below prints "NONE".
                string energyText = PlayerStats.Energy>0 ? "x"+PlayerStats.Energy : "NONE";
                Vector2 energyTextLocation = new Vector2(40,2);
                // A black copy offset by one unit gives a drop shadow under the coloured text.
                Display.SpriteBatch.DrawString(PlayerStatsFont,energyText,energyTextLocation+Vector2.One,Color.Black);
                // The colour is plain white at 10 or more. From 1 to 9 it pulses between white and
                // yellow. At zero or below it pulses between yellow and red. |cos(2πt)| repeats
                // every 0.5 seconds.
                Display.SpriteBatch.DrawString(PlayerStatsFont,energyText,energyTextLocation,PlayerStats.Energy>0 ? PlayerStats.Energy>=10 ? Color.White : Color.Lerp(Color.White, Color.Yellow, (float)Math.Abs(Math.Cos(Core.DrawTime.TotalGameTime.TotalSeconds*2*Math.PI))) : Color.Lerp(Color.Yellow, Color.Red, (float)Math.Abs(Math.Cos(Core.DrawTime.TotalGameTime.TotalSeconds*2*Math.PI))));
                capBar.Draw();
                capBarGreen.Draw();
                spriteObjTemp.Draw();
            }
            
            // This runs in every state and reads the first player, so PlayerCollection must be
            // non-empty. Once the player is 624 or more units from the start horizontally, a
            // longer timer is cut to 1, which starts the fade where alpha is min(time, 1) × 255.
            if(ShowIntroMessageTime>1f && Math.Abs(PlayerCollection.GameObjectsList[0].Location.X-PlayerStartPosition.X)>=624)
                ShowIntroMessageTime = 1f;
            if(ShowIntroMessageTime>0)
            {
                Display.Transform = cTransform.Default;
                cSprite introMessage = new cSprite();
                introMessage.Init(IntroMessageSheet, 640f+226f,227f, 0);
                // Example: a remaining time of 0.5 gives alpha 127.
                introMessage.TintColor.A = (byte)(Math.Min(ShowIntroMessageTime,1f)*255);
                introMessage.Draw();
            }

            // This is re-applied on every draw while on the planet screen with WarpDriveB set, so
            // advice 7 stays at full opacity there.
            if(CurrentLevelIndex==-2 && PlayerStats.WarpDriveB)
            {
                PlayerAdviceIndex = 7;
                PlayerAdviceTime = 1f;
            }
            if(PlayerAdviceTime>0)
            {
                Display.Transform = cTransform.Default;
                cSprite playerAdvice = new cSprite();
                // Advice 7 is drawn 225 units right of centre. Other advice frames are centred.
                playerAdvice.Init(PlayerAdviceSheet, PlayerAdviceIndex==7?640f+225:640f,640f-65f, PlayerAdviceIndex);
                // The alpha fades in over the top half second: time 7 gives 0, 6.75 gives 0.5, 6.5
                // gives 1. It then holds and fades out over the last second.
                playerAdvice.TintColor.A = (byte)((PlayerAdviceTime>6.5f ? (7f-PlayerAdviceTime)*2f : Math.Min(PlayerAdviceTime,1f))*255); 
                playerAdvice.Draw();
            }

            if(DemoModeTextTime>0)
            {
                Display.Transform = cTransform.Default;
                Display.DrawText("*NOT AVAILABLE IN DEMO*", MainMenuFont, new Vector2(640f,300f), Color.White, eHorzTextAlign.Center,eVertTextAlign.Bottom, Vector2.One);
            }

            if(ShowMainMenu)
                DrawMainMenu();

            // The 0.001 threshold skips drawing a rectangle that would be effectively invisible.
            // The rectangle covers the whole camera screen.
            if(FadeToBlackAlpha>0.001f)
            {
                Display.Transform = cTransform.Default;
                Display.DrawSolidRectangle(0,0,MainCamera.ScreenRect.Width,MainCamera.ScreenRect.Height, new Color(0f,0f,0f,FadeToBlackAlpha));
            }

            // This reads the first EndBoss, so at -4 that collection must be non-empty.
            if(CurrentLevelIndex==-4 && (Core.GameObjects.GameObjectCollections[typeof(EndBoss)] as cGameObjectCollection<EndBoss>).GameObjectsList[0].CurrentAction==eEndBossAction.None)
            {
                // ActionTime is capped at 4, so the hint shows only for the first 4 seconds of the
                // None action.
                float alphaTime = Math.Min((Core.GameObjects.GameObjectCollections[typeof(EndBoss)] as cGameObjectCollection<EndBoss>).GameObjectsList[0].ActionTime,4);
                if(alphaTime<4)
                {
                    Display.Transform = cTransform.Default;
                    cSprite playerAdvice = new cSprite();
                    playerAdvice.Init(PlayerAdviceSheet, 640f-225f,640f-65, 8);
                    // The alpha pulses between 0.35 and 1 with a period of 1 second. For example,
                    // time 0 gives 89 and time 0.5 gives 255.
                    playerAdvice.TintColor.A = (byte)((Math.Abs(Math.Sin(alphaTime*Math.PI))*0.65f+0.35f)*255); 
                    playerAdvice.Draw();
                }
            }
            
            // Both tags share the same position. If both flags are set, the save tag is drawn
            // after the load tag.
            if(WantToLoad)
            {
                Display.Transform = cTransform.Default;
                cSprite warningTag = new cSprite();
                warningTag.Init(SaveLoadSheet, 285f, 550f, 1);
                warningTag.Draw();
            }

            if(WantToSave)
            {
                Display.Transform = cTransform.Default;
                cSprite warningTag = new cSprite();
                warningTag.Init(SaveLoadSheet, 285f, 550f, 0);
                warningTag.Draw();
            }
        }
        
        /// <summary>
        /// Only the difficulty mode has drawing code here. Other non-None modes draw nothing.
        /// </summary>
        protected void DrawSubMenu()
        {
            // mop is the shared opacity. It multiplies the alpha of the panel, title, items and
            // icons so they fade together.
            float mop = MainMenuOpacity;
            if(MainMenuSubMenuMode==SubMenuModes.DifficultyLevel)
            {
                int itemHeight = 65;
                // The panel is built from a 14-row header slice, a 1-row middle slice stretched to
                // the item rows, and a 14-row footer slice. Example: 3 entries give itemsHeight
                // 195 and height 223, centred on screen.
                int itemsHeight = DifficultyLevelMenu.Length*itemHeight;
                int width = 325, height = 14+itemsHeight+14;
                int screenPosX = (MainCamera.ScreenRect.Width-width)/2;
                int screenPosY = (MainCamera.ScreenRect.Height-height)/2;

                // The 250-wide texture slices are stretched to the 325 panel width, a factor of
                // 1.3.
                float widthScale = (float)width/250;
                
                Display.Transform = cTransform.Default;

                Display.DrawQuad(cTransform.Default.Move(screenPosX,screenPosY).Resize(widthScale,1), false, false, new Color(1,1,1,mop), MainMenuTexture, new Rectangle(1,1,250,14), null);     // Top (header)
                Display.DrawQuad(cTransform.Default.Move(screenPosX,screenPosY+14).Resize(widthScale,itemsHeight), false, false, new Color(1,1,1,mop), MainMenuTexture, new Rectangle(1,20,250,1), null); // Middle
                Display.DrawQuad(cTransform.Default.Move(screenPosX,screenPosY+14+itemsHeight).Resize(widthScale,1), false, false, new Color(1,1,1,mop), MainMenuTexture, new Rectangle(1,33,250,14), null); // Bottom (footer)

                Display.LocalLocation = Vector2.Zero;
                Display.SpriteBatch.DrawString(MainMenuFont,"Choose Game Difficulty:",new Vector2(screenPosX, screenPosY-35), new Color(Color.LightGray,mop), 0f, Vector2.Zero, Vector2.One, SpriteEffects.None, 0f);
                
                int myPosY = screenPosY+14;
                for(int i=0;i<DifficultyLevelMenu.Length;++i)
                {
                    // The selected entry pulses in colour and grows by up to 25%. |sin(4t)|
                    // repeats about every 0.785 seconds.
                    Color itemColor = (i==SelectedSubMenuItem) ? Color.Lerp(Color.White,Color.LightSkyBlue,Math.Abs((float)Math.Sin(SelectedSubMenuTime*4))) : Color.LightGray;
                    float itemScale = (i==SelectedSubMenuItem) ? 1+Math.Abs((float)Math.Sin(SelectedSubMenuTime*4))*0.25f : 1;
                    
                    // The size is measured at the pulsed scale, so the text stays centred on x +
                    // 200 while it grows.
                    Vector2 textSize = MainMenuFont.MeasureString(DifficultyLevelMenu[i])*itemScale;
                    Display.SpriteBatch.DrawString(MainMenuFont, DifficultyLevelMenu[i], new Vector2(screenPosX+200-textSize.X/2, myPosY+((itemHeight-textSize.Y)/2)), new Color(itemColor,mop), 0f, Vector2.Zero, itemScale, SpriteEffects.None, 0f);
                    
                    cSprite modeBird = new cSprite();
                    // Each icon is drawn at x + 50 with frame i. The vertical nudge (2 - i) × 2
                    // shifts entry 0 up 4, entry 1 up 2, and leaves entry 2 unchanged.
                    modeBird.Init(GameDifficultySheet, screenPosX+50,myPosY+itemHeight/2-(2-i)*2, i);
                    // The selected icon is drawn at 0.6 scale and full alpha. The others are drawn
                    // at 0.4 scale and half alpha.
                    modeBird.SpriteTransform.Scale = new Vector2(i==SelectedSubMenuItem ? 0.6f : 0.4f);
                    modeBird.TintColor = new Color(1,1,1,mop*(i==SelectedSubMenuItem ? 1f : 0.5f));
                    modeBird.Draw();
                    
                    myPosY+=itemHeight;
                }
                // This clears the local location set to zero at the start of the block.
                Display.LocalLocation = null;
            }
        }

        protected void DrawMainMenu()
        {
            // The ship status panel is skipped only when CurrentLevelIndex is -1, where the menu
            // alone is centred.
            if(CurrentLevelIndex!=-1)
            {
                Display.Transform = cTransform.Default.Move(-772f,-102-0);
                cSprite spriteObjTemp2;
                spriteObjTemp2 = new cSprite();
                spriteObjTemp2.Init(ShipStatusTitleSheet);
                spriteObjTemp2.Draw();

                spriteObjTemp2 = new cSprite();
                spriteObjTemp2.Init(ShipStatusMainSheet, -141f,289f);
                spriteObjTemp2.Draw();

                // The slots form two columns of three, 140 units apart. For example, i = 4 lands
                // at x 316, y 249. An unowned slot shows frame 6 instead of frame i.
                for(int i=0;i<6;++i)
                {
                    bool ownsItem = false;
                    switch(i)
                    {
                        case 0: ownsItem = PlayerStats.Scanner; break;
                        case 1: ownsItem = PlayerStats.WarpDriveA; break;
                        case 2: ownsItem = PlayerStats.WarpDriveB; break;
                        case 3: ownsItem = PlayerStats.HoverPowerup; break;
                        // Slot 4 needs at least one spring powerup and slot 5 needs at least two.
                        case 4: ownsItem = PlayerStats.SpringPowerups>0; break;
                        case 5: ownsItem = PlayerStats.SpringPowerups>1; break;
                    }
                    cSprite itemSprite = new cSprite();
                    itemSprite.Init(ShipStatusItemsSheet, 140+36+(i/3)*140, 140-31+((i%3)*140), ownsItem ? i : 6);
                    itemSprite.Draw();
                }

                // The first gun or thruster draws on the left. A second one adds a horizontally
                // flipped copy on the right.
                if(PlayerStats.Guns>0)
                {
                    cSprite partSprite = new cSprite();
                    partSprite.Init(ShipStatusPartsSheet, 27-141f, 146, 2);
                    partSprite.Draw();
                }
                if(PlayerStats.Guns>1)
                {
                    cSprite partSprite = new cSprite();
                    partSprite.Init(ShipStatusPartsSheet, 3, 146, 2);
                    partSprite.HorzFlip = true;
                    partSprite.Draw();
                }
                
                cSprite cockpit = new cSprite();
                cockpit.Init(ShipStatusPartsSheet, -57.5f, 146+45, 1);
                cockpit.Draw();
                if(PlayerStats.Rocket)
                {
                    cSprite partSprite = new cSprite();
                    partSprite.Init(ShipStatusPartsSheet, -57.5f, 146+45+184, 0);
                    partSprite.Draw();
                }
                if(PlayerStats.Thrusters>0)
                {
                    cSprite partSprite = new cSprite();
                    partSprite.Init(ShipStatusPartsSheet, -127, 449, 3);
                    partSprite.Draw();
                }
                if(PlayerStats.Thrusters>1)
                {
                    cSprite partSprite = new cSprite();
                    partSprite.Init(ShipStatusPartsSheet, 17, 449, 3);
                    partSprite.HorzFlip = true;
                    partSprite.Draw();
                }
            }

            // Only visible entries take a row, so the panel height fits them. Example: 5 visible
            // entries give 175 + 28 = 203.
            int visibleItemCount = 0;
            for(int i=0;i<MainMenu.Length;++i)
            {
                if(MainMenu[i].Visible)
                    visibleItemCount+=1;
            }
            
            int itemHeight = 35;
            int itemsHeight = visibleItemCount*itemHeight;
            int width = 250, height = 14+itemsHeight+14;
            // Beside the ship status the panel sits at x 130 with an 88 margin from the bottom.
            // Alone at -1 it is centred horizontally with a 72 margin.
            int screenPosX = CurrentLevelIndex!=-1 ? 130 : (MainCamera.ScreenRect.Width-width)/2;
            int screenPosY = MainCamera.ScreenRect.Height - (CurrentLevelIndex!=-1 ? 88 : 72) - height;

            Display.Transform = cTransform.Default;
            Display.DrawQuad(cTransform.Default.Move(screenPosX,screenPosY), false, false, new Color(1,1,1,MainMenuOpacity), MainMenuTexture, new Rectangle(1,1,250,14), null);     // Top (header)
            Display.DrawQuad(cTransform.Default.Move(screenPosX,screenPosY+14).Resize(1,itemsHeight), false, false, new Color(1,1,1,MainMenuOpacity), MainMenuTexture, new Rectangle(1,20,250,1), null); // Middle
            Display.DrawQuad(cTransform.Default.Move(screenPosX,screenPosY+14+itemsHeight), false, false, new Color(1,1,1,MainMenuOpacity), MainMenuTexture, new Rectangle(1,33,250,14), null); // Bottom (footer)
            
            int myPosY = screenPosY+14;
            for(int i=0;i<MainMenu.Length;++i)
            {
                if(MainMenu[i].Visible)
                {
                    // A disabled entry is always grey, even when selected. Its selected size pulse
                    // on the next line still applies.
                    Color itemColor = MainMenu[i].Enabled ? (i==SelectedMainMenuItem) ? Color.Lerp(Color.White,Color.LightSkyBlue,Math.Abs((float)Math.Sin(SelectedMainMenuTime*4))) : Color.LightGray : Color.Gray;
                    float itemScale = (i==SelectedMainMenuItem) ? 1+Math.Abs((float)Math.Sin(SelectedMainMenuTime*4))*0.25f : 1;
                    
                    Vector2 textSize = MainMenuFont.MeasureString(MainMenu[i].Name)*itemScale;

                    Display.SpriteBatch.DrawString(MainMenuFont, MainMenu[i].Name, new Vector2(screenPosX+(width-textSize.X)/2, myPosY+((itemHeight-textSize.Y)/2)), new Color(itemColor,MainMenuOpacity), 0f, Vector2.Zero, itemScale, SpriteEffects.None, 0f);
                    myPosY+=itemHeight;
                }
            }
            
            // The sub-menu is drawn after the main panel, so it appears above it.
            if(MainMenuSubMenuMode!=SubMenuModes.None)
                DrawSubMenu();
        }

        /// <summary>
        /// A call during a fade that is already going to black does nothing, so the running fade
        /// and its stored callback are kept.
        /// </summary>
        protected void FadeToBlack(float Length, dEventComplete OnComplete)
        {
            if(FadeToBlackMode!=FadeToBlackModes.ToBlack)
            {
                // The main menu is deactivated for any fade that starts.
                MainMenuActive = false;

                if(FadeToBlackMode==FadeToBlackModes.FromBlack)
                {
                    // This reverses a fade from black mid-way. The elapsed fraction of the old
                    // fade becomes the complement of the new length. For example, 0.5 of 2 s
                    // elapsed is 0.25, so with Length 1 the time becomes 0.75. A finished fade
                    // (fraction capped at 1) restarts at 0.
                    FadeToBlackTime = (1f-Math.Min(FadeToBlackTime/FadeToBlackLength,1))*Length;
                }
                else
                {
                    FadeToBlackTime = 0;
                    FadeToBlackAlpha = 0;
                }
                FadeToBlackLength = Length;
                FadeToBlackMode = FadeToBlackModes.ToBlack;
                FadeToBlackOnComplete = OnComplete;
            }
        }
    }
}
