/*
 * Checks the press-and-hold component by pressing it through a scripted pointer and then advancing
 * the engine in fixed 0.1-second frames. The hold event is replaced with one that counts into
 * m_Fired, and the tests assert that count after so many seconds of play.
 */
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UserInterface.Events;
using Xunit;

// The engine stand-in is one process-wide world, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class ButtonHoldEventTests
    {
        int m_Fired;

        ButtonHoldEvent CreatePressed()
        {
            var hold = new GameObject("Hold").AddComponent<ButtonHoldEvent>();
            var onHold = new UnityEvent();
            onHold.AddListener(() => m_Fired++);
            // The hold event field is private, so reflection puts in a UnityEvent whose listener
            // counts into m_Fired.
            typeof(ButtonHoldEvent).GetField("m_OnHold", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(hold, onHold);
            // The press starts at (100, 100); later mouse moves are measured against this point.
            Input.mousePosition = new Vector3(100, 100);
            hold.OnPointerDown(new PointerEventData(EventSystem.current));
            return hold;
        }

        static void RunSeconds(float seconds)
        {
            // Steps in 0.1-second frames until the float total reaches seconds, so 0.9 stays just
            // short of one second.
            for (var t = 0f; t < seconds; t += 0.1f) Player.Frame(0.1f);
        }

        [Fact]
        public void HeldPastOneSecondFiresOnce()
        {
            CreatePressed();
            RunSeconds(0.9f);
            Assert.Equal(0, m_Fired);
            // Three more seconds of holding still leave the count at one, so a long hold does not
            // fire again.
            RunSeconds(3);
            Assert.Equal(1, m_Fired);
        }

        [Fact]
        public void MovingMoreThanTenPixelsCancels()
        {
            CreatePressed();
            RunSeconds(0.5f);
            // x goes from 100 to 111, an 11-pixel move, one more than the ten the test name
            // allows.
            Input.mousePosition = new Vector3(111, 100);
            RunSeconds(2);
            Assert.Equal(0, m_Fired);
        }
    }
}
