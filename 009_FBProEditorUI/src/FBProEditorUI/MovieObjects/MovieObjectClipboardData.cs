/*
 * Serializable clipboard payload for a copied movie object: time range, project path, media list,
 * raw core bytes, track index and nested siblings, identified by the DataType format name.
 */
using BBLogLibraryCore;
using System;

namespace FBProEditorUI.MovieObjects
{
    [Serializable]
    public class MovieObjectClipboardData
    {
        public double StartTime { get; set; }
        public double EndTime { get; set; }
        public string ProjectPath { get; set; }
        public string[] Media { get; set; }
        public byte[] CoreData { get; set; }
        public int TrackIndex { get; set; }
        public MovieObjectClipboardData[] Siblings { get; set; }

        public static readonly string DataType = "FBv6 Pro Editor - Movie Object";
    }
}
