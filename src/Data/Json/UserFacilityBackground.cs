/*
 * Describes how a facility's background image is placed, scaled and drawn. Its three display
 * toggles are packed as bits of metaFlags and read and written through GetFlag and SetFlag. The
 * copy constructor copies every field, including the texture reference. GetDownloadRequestData
 * builds a request whose callback stores the downloaded image on this same object.
 */
using System;
using Systems.Networking;
using UnityEngine;
using UserInterface;

namespace Data.Json
{
    // Placement of a facility's background image; the toggles are bits of metaFlags.
    [Serializable]
    public class UserFacilityBackground
    {
        /// <summary>
        /// Each flag is its own power of two so the flags combine with | without overlap; another
        /// toggle would take 8.
        /// </summary>
        private const int k_ShowSafetyMargin = 1;
        private const int k_ShowWalls = 2;
        private const int k_CropToInterior = 4;

        public uint facilityID;
        public Vector3 position;
        public float rotation;
        public float scale = 1;
        /// <summary>
        /// All three toggles are on by default: 1 | 2 | 4 = 7.
        /// </summary>
        public int metaFlags = k_ShowSafetyMargin | k_ShowWalls | k_CropToInterior;
        public int version;
        /// <summary>
        /// The downloaded image is not written out with the JSON; it is filled in by the download
        /// callback.
        /// </summary>
        [NonSerialized] public Texture2D texture;

        public bool showSafetyMargin { get { return GetFlag(k_ShowSafetyMargin); } set { SetFlag(k_ShowSafetyMargin, value); } }
        public bool showWalls { get { return GetFlag(k_ShowWalls); } set { SetFlag(k_ShowWalls, value); } }
        public bool cropToInterior { get { return GetFlag(k_CropToInterior); } set { SetFlag(k_CropToInterior, value); } }

        public UserFacilityBackground()
        {
        }

        public UserFacilityBackground(UserFacilityBackground other)
        {
            facilityID = other.facilityID;
            position = other.position;
            rotation = other.rotation;
            scale = other.scale;
            metaFlags = other.metaFlags;
            version = other.version;
            // The same texture object is shared with other, not duplicated.
            texture = other.texture;
        }

        // The saved image, by its version so a new one is not taken from a cache.
        public ImageDownloader.Request GetDownloadRequestData()
        {
            // The lambda assigns to this instance, so the request must come from the object that
            // should hold the image.
            return new ImageDownloader.Request(WebConfig.webHostAPI + "backgrounds/" + facilityID + ".jpg?v=" + version, downloaded => texture = downloaded);
        }

        private bool GetFlag(int flag)
        {
            return (metaFlags & flag) != 0;
        }

        private void SetFlag(int flag, bool on)
        {
            // Setting ORs the bit in and clearing ANDs with its complement, leaving the other bits
            // alone; e.g. clearing showWalls from 7 leaves 5.
            metaFlags = on ? metaFlags | flag : metaFlags & ~flag;
        }
    }
}
