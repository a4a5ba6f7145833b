/*
 * A named status with the colours used to display it; UserPrefs holds the list of these.
 */
using System;
using UnityEngine;

namespace Data.User
{
    [Serializable]
    public class StatusCategory
    {
        public string statusName;
        public Color textColor;
        public Color backgroundColor;
    }
}
