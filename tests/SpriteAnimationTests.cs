/*
 * Checks cSprite animation playback on an in-memory sprite sheet with no textures. NewSprite
 * builds the sheet. Step advances time by drawing a GameTime with the given elapsed seconds, then
 * calls the sprite's incremental update until it reports Done. The tests read the frame index,
 * IsAnimating and the ended flag from Step to check locking, wrapping, stopping and backward play.
 */
using System;
using Microsoft.Xna.Framework;
using Quail2D;
using Xunit;

namespace Tests
{
    [Collection("Game")]
    public class SpriteAnimationTests
    {
        // Sequence 0 loops, sequence 1 does not; both have three frames of 0.25 s
        static cSprite NewSprite()
        {
            cSpriteSheet Sheet = new cSpriteSheet();
            foreach (bool Loop in new[] { true, false })
            {
                cSpriteAnimationSequence Sequence = new cSpriteAnimationSequence(Loop);
                for (int i = 0; i < 3; i++)
                    Sequence.AnimationFrameList.Add(new cSpriteAnimationFrame(i, 0.25f));
                Sheet.SpriteAnimationList.Add(Sequence);
            }
            cSprite Sprite = new cSprite();
            Sprite.Init(Sheet);
            return Sprite;
        }

        // Core.Draw takes the frame time from the GameTime, as the game's draw does; returns whether the sequence ended
        static bool Step(ref cSprite Sprite, double Seconds)
        {
            Core.Draw(new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(Seconds)));
            bool Ended = false;
            // One step may take several IncrementalUpdate calls, so AnimationSequenceEnded is ORed
            // over all of them and an end reported early is kept.
            cSpriteUpdateResult Result = Sprite.IncrementalUpdateInit();
            do
            {
                Sprite.IncrementalUpdate(ref Result);
                Ended |= Result.AnimationSequenceEnded;
            } while (!Result.Done);
            return Ended;
        }

        [Fact]
        public void LoopingSequenceWrapsAndNonLoopingOneStopsOnItsLastFrameAndUnlocks()
        {
            cSprite Sprite = NewSprite();
            Sprite.RunAnimation(0);
            // One second over three 0.25 s frames wraps once: 0.75 s returns to frame 0 and 0.25 s
            // more reaches frame 1. No end is reported because the sequence loops.
            Assert.False(Step(ref Sprite, 1));
            Assert.Equal(1, Sprite.AnimationFrame);
            Assert.True(Sprite.IsAnimating());

            Sprite.RunAnimation(1);
            // While locked on sequence 1, the request for sequence 0 is ignored. The first 0.5 s
            // reaches frame 2, and the next 0.5 s ends the sequence there with animation stopped.
            // The next RunAnimation(0) then starts sequence 0 at frame 0.
            Sprite.LockAnimationSequence();
            Sprite.RunAnimation(0);
            Assert.False(Step(ref Sprite, 0.5));
            Assert.Equal(new Point(1, 2), new Point(Sprite.AnimationSequence, Sprite.AnimationFrame));
            Assert.True(Step(ref Sprite, 0.5));
            Assert.Equal(2, Sprite.AnimationFrame);
            Assert.False(Sprite.IsAnimating());

            Sprite.RunAnimation(0);
            Assert.Equal(new Point(0, 0), new Point(Sprite.AnimationSequence, Sprite.AnimationFrame));
        }

        [Fact]
        public void BackwardSequencesStartOnTheirLastFrameAndEndOrWrapAtTheFirst()
        {
            cSprite Sprite = NewSprite();
            // Run backward, the non-looping sequence starts on frame 2. Then 0.5 s steps it down
            // to frame 0, and 0.25 s more ends it there.
            Sprite.RunAnimation(1, false);
            Assert.Equal(2, Sprite.AnimationFrame);
            Assert.False(Step(ref Sprite, 0.5));
            Assert.Equal(0, Sprite.AnimationFrame);
            Assert.True(Step(ref Sprite, 0.25));
            Assert.Equal(0, Sprite.AnimationFrame);
            Assert.False(Sprite.IsAnimating());

            Sprite.RunAnimation(0, false);
            // The looping sequence run backward for 0.75 s goes 2, 1, 0 and wraps to 2, still
            // animating.
            Assert.False(Step(ref Sprite, 0.75));
            Assert.Equal(2, Sprite.AnimationFrame);
            Assert.True(Sprite.IsAnimating());
        }
    }
}
