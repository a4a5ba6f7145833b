using UnityEngine;

namespace Data.Config
{
    /// <summary>
    /// Settings of this build, read once from the settings asset Resources/BuildConfig.
    /// </summary>
    public class BuildConfig : ScriptableObject
    {
        private static BuildConfig s_Current;
        public static BuildConfig current { get { return s_Current ?? (s_Current = Resources.Load<BuildConfig>("BuildConfig")); } }

        public bool facilityHUDEnabled;
        public bool obstacleHUDEnabled;
        public string watermarkSubText;
        public Color watermarkSubTextColor;
        public Sprite watermarkLogo;
        public Vector2 watermarkLogoSize;
        public bool watermarkAlwaysVisible;
    }
}
