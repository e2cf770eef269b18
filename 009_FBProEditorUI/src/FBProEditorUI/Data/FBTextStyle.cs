/*
 * Text styles extend MOText with a thumbnail file name; FBTextStyles is the versioned set of them,
 * whose files live in the install directory's TextStyles folder.
 */
using System;
using System.IO;
using System.Windows;
using PrideVex;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBProEditorUI.MovieObjects;
using FBUtils;
using FBEditorCore;
using Newtonsoft.Json;

namespace FBProEditorUI.Data
{
    public class FBTextStyle : MOText
    {
        public string Thumb { get; set; }

        /// <summary>
        /// Resolves to TextStyles/Thumbs/Thumb under the install directory.
        /// </summary>
        public string ThumbSource => Path.Combine (FBTextStyles.TextStylesPath, "Thumbs", Thumb);
    }

    public class FBTextStyles
    {
        public static string TextStylesPath => Path.Combine (MainParams.InstallDir, "TextStyles");

        public string     Version { get; set; }
        public FBTextStyle[]  Styles  { get; set; }
    }
}
