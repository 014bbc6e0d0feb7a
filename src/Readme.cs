/*
 * Unity asset data with no logic of its own: an icon, a title, serializable sections of heading,
 * text, link text and URL, and three style sheets.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

#pragma warning disable CS0649

public class Readme : ScriptableObject
{
    public Texture2D icon;
    public string title;
    public Section[] sections;

    public StyleSheet commonStyle;
    public StyleSheet darkStyle;
    public StyleSheet lightStyle;

    [Serializable]
    public class Section
    {
        public string heading, text, linkText, url;
    }
}
