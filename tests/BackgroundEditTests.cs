/*
 * Exercises the background editor of the facilities tab. Each test opens the tab as pilot with the
 * local level set to TruView, selects the first facility, and supplies an image path on standard
 * input when the Edit toggle turns on. Images are 400 by 200 textures encoded to PNG or JPG in the
 * persistent data folder. Results are read from the Background object's scale and sprite, the info
 * dialog, and the server's backgrounds list.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Data.User;
using UnityEngine;
using UnityEngine.UI;
using UserInterface.Generic;
using Xunit;

namespace Tests
{
    public class BackgroundEditTests : AppTest
    {
        const string Edit = Tab + "BackgroundEdit/";

        /// <summary>
        /// Background is looked up under Floor first, then directly under the renderer; TrimEnd
        /// turns Views into MainMenu/Facilities/Tab/View/Renderer for the second lookup.
        /// </summary>
        static Transform Background => Find(Views + "Floor").transform.Find("Background") ?? Find(Views.TrimEnd('/')).transform.Find("Background");

        void OpenMainHangar(int serverLevel = (int)UserPermission.TruView)
        {
            Open(paidLevel: serverLevel);
            // This is set after logging in, so only the server's paid level differs between tests.
            UserProfile.currentUser.stufe = (int)UserPermission.TruView;
            Facility(0);
        }

        static void PickFile(string path)
        {
            // The path becomes the next line of standard input, which is read when the Edit toggle
            // turns on.
            Console.SetIn(new StringReader(path + "\n"));
            Do($"toggle {Edit}Edit on");
        }

        static string WriteImage(string name, Func<Texture2D, byte[]> encode)
        {
            var image = new Texture2D(400, 200);
            var pixels = new Color[400 * 200];
            // Red steps by 37 per pixel modulo 255, green follows the column and blue the row,
            // with i / 400 as an integer division. For example, pixel 401, at row 1 and column 1,
            // gets red 47/255, green 1/400 and blue 1/200.
            for (var i = 0; i < pixels.Length; i++) pixels[i] = new Color(i * 37 % 255 / 255f, i % 400 / 400f, i / 400 / 200f);
            image.SetPixels(pixels);
            var path = Path.Combine(Application.persistentDataPath, name);
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllBytes(path, encode(image));
            return path;
        }

        static string Png() => WriteImage("plan.png", image => image.EncodeToPNG());

        [Fact]
        public void AMissingFileOrOneThatIsNoImageIsRefused()
        {
            OpenMainHangar();
            PickFile("/no/such/plan.png");
            Assert.Equal("Error: File does not exist.", Text("InfoDialog/Message"));
            Do("click InfoDialog/OK");
            PickFile(WriteImage("notes.png", _ => System.Text.Encoding.UTF8.GetBytes("not an image")));
            Assert.Equal("Error: Could not load image.", Text("InfoDialog/Message"));
            Assert.False(Shown(Edit + "EditPanel"));
        }

        [Fact]
        public void APickedImageIsFittedByTheSmallerRatioAndItsZoomIsClamped()
        {
            OpenMainHangar();
            PickFile(Png());
            Assert.True(Shown(Edit + "EditPanel"));
            Assert.Equal(0.5f, Background.localScale.x);
            Do("mouse 790 380", "scroll -100");
            // The third argument compares to four decimals; scrolling far down stops at 0.1 and
            // far up stops at 50.
            Assert.Equal(0.1f, Background.localScale.x, 4);
            Do("scroll 10000");
            Assert.Equal(50f, Background.localScale.x, 4);
        }

        [Fact]
        public async Task SavingSendsTheSmallerJpgWithTheFlagsAndTheNextSelectionDownloadsIt()
        {
            OpenMainHangar();
            var path = WriteImage("plan.jpg", image => image.EncodeToJPG(100));
            PickFile(path);
            Do($"toggle {Edit}EditPanel/Walls off");
            Assert.False(Find(Views + "Walls").GetComponent<LineRendererUI>().enabled);
            Do($"click {Edit}EditPanel/Save");

            var original = File.ReadAllBytes(path);
            var picked = new Texture2D(2, 2);
            picked.LoadImage(original);
            var stored = await new HttpClient().GetByteArrayAsync(m_Server.baseUrl + "api/backgrounds/1.jpg");
            // The upload is whichever is shorter: the picked JPG as is, or the decoded image
            // encoded again at EncodeToJPG's default quality.
            Assert.Equal(Math.Min(original.Length, picked.EncodeToJPG().Length), stored.Length);
            Assert.Equal(1, UserProfile.currentUser.facilityBackgrounds[1].version);
            Assert.Equal(5, (int)m_Server.data["production"]["backgrounds"][0]["metaFlags"]);
            Assert.False(Shown(Edit + "EditPanel"));

            // Selecting another facility and coming back loads the background again; the 400-pixel
            // width shows that the saved image was used.
            Facility(1);
            Facility(0);
            Assert.Equal(400, Background.GetComponent<Image>().sprite.texture.width);
            Assert.Equal("Floor", Background.parent.name);
            Do($"toggle {Edit}Edit on", $"click {Edit}EditPanel/Save");
            // A second save with nothing changed leaves the stored flags at 5.
            Assert.Equal(5, (int)m_Server.data["production"]["backgrounds"][0]["metaFlags"]);
        }

        [Fact]
        public void ASaveIsRefusedWhenTheAccountHasNoTruView()
        {
            OpenMainHangar(serverLevel: 0);
            PickFile(Png());
            Do($"click {Edit}EditPanel/Save");
            Assert.Equal("Error: Your access level does not include TruView.", Text("InfoDialog/Message"));
            Assert.Empty(UserProfile.currentUser.facilityBackgrounds);
        }

        [Fact]
        public async Task CancelRestoresTheSavedBackgroundAndDropsAPickedImageAndDeleteRemovesIt()
        {
            OpenMainHangar();
            PickFile(Png());
            Do($"click {Edit}EditPanel/Save");
            var saved = await new HttpClient().GetByteArrayAsync(m_Server.baseUrl + "api/backgrounds/1.jpg");
            Facility(1);
            PickFile(WriteImage("other.jpg", image => image.EncodeToJPG(100)));
            Do($"click {Edit}EditPanel/Cancel");
            Facility(0);
            // Three scroll steps take the scale from the fitted 0.5 to 0.53 while editing; after
            // Cancel, the same scroll leaves it at 0.5.
            Do($"toggle {Edit}Edit on", "mouse 790 380", "scroll 3");
            Assert.Equal(0.53f, Background.localScale.x, 4);
            Do($"click {Edit}EditPanel/Cancel", "scroll 3");
            Assert.Equal(0.5f, Background.localScale.x);
            Do($"toggle {Edit}Edit on", $"click {Edit}EditPanel/Save");
            // The cancelled pick on facility 1 did not replace facility 0's image: saving again
            // uploads the same bytes.
            Assert.Equal(saved, await new HttpClient().GetByteArrayAsync(m_Server.baseUrl + "api/backgrounds/1.jpg"));
            Do($"toggle {Edit}Edit on", $"click {Edit}EditPanel/Delete", "click ConfirmDialog/Confirm");
            Assert.False(Background.GetComponent<Image>().enabled);
            Assert.Empty(UserProfile.currentUser.facilityBackgrounds);
            Assert.Empty(m_Server.data["production"]["backgrounds"].AsArray());
        }
    }
}
