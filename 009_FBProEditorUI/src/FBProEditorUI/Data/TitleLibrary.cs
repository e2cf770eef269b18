/*
 * Holds the title template catalog. TitleLibrary groups Templates by each name in Themes into
 * TitleCategory objects, then flattens them into one Items list in which a header entry comes
 * before each theme's templates. Both results are built on first read and cached. Each
 * TitleTemplate points to its file and thumbnail on the templates server and can make sure a local
 * copy exists under the custom data folder before use.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PrideVex;
using BBLogLibraryCore;
using Newtonsoft.Json;

namespace FBProEditorUI.Data
{
    public class TitleTemplate : BBModelBase
    {
        public string   Id          { get; set; }
        public string   File        { get; set; }
        public string [] Themes     { get; set; }
        public string   Thumbnail   { get; set; }
        public double   Duration    { get; set; }

        [JsonIgnore]
        public string Title
        {
            get
            {
                // No fallback: returns null when the resource "TitleTemplate_" plus Id is missing.
                // Header entries use the theme as their Id, so the same lookup gives their
                // caption.
                return Properties.Resources.ResourceManager.GetString ("TitleTemplate_" + Id, Properties.Resources.Culture);
            }
        }

        [JsonIgnore]
        public TitleItemType Type { get; set; }

        [JsonIgnore]
        public string FileUrl
        {
            get { return FBUtils.FBConst.TemplatesUrl + "/" + File; }
        }

        [JsonIgnore]
        public string Thumb
        {
            get { return FBUtils.FBConst.TemplatesUrl + "/" + Thumbnail; }
        }

        /// <summary>
        /// The local path is custom data folder / title templates folder / File and is returned
        /// through localPath whatever the outcome. The check runs without a dialog or cancellation,
        /// and its result is passed through unchanged.
        /// </summary>
        public bool? VerifyTemplateLocalFile (out string localPath)
        {
            BBLog.Info ();

            localPath = Path.Combine (FBUtils.FBSettings.GetCustomDataPath (), FBUtils.FBConst.TitleTemplatesFolder, File);

            bool? success = MainParams.VerifyLocalFile (
                localPath,
                FileUrl,
                showDialog: false,
                dialogText: Properties.Resources.Downloading_titles_d,
                cancellationToken: CancellationToken.None
                );

            BBLog.Info (BBLog.ExitWith (success));
            return success;
        }
    }

    public class TitleCategory
    {
        public string           Theme     { get; private set; }
        public TitleTemplate [] Templates { get; private set; }

        public TitleCategory (string theme, TitleTemplate [] templates)
        {
            Theme     = theme;
            Templates = templates;
        }
    }

    public class TitleLibrary : BBModelBase
    {
        TitleCategory [] _Categories = null;
        TitleTemplate [] _Items = null;

        [JsonIgnore]
        public TitleCategory [] Categories
        {
            get
            {
                if (_Categories == null)
                {
                    // One category per theme, in Themes order; a template that lists several
                    // themes lands in each of those categories.
                    _Categories = Themes.Select (x => new TitleCategory (x, Templates.Where (y => y.Themes.Contains (x)).ToArray ())).ToArray ();

                }
                return _Categories;
            }
        }

        public string         [] Themes    { get; set; }
        public TitleTemplate  [] Templates { get; set; }

        [JsonIgnore]
        public TitleTemplate  [] Items
        {
            get
            {
                if (_Items == null)
                {
                    List <TitleTemplate> items = new List <TitleTemplate> ();

                    foreach (var cat in Categories)
                    {
                        // The header entry carries only the theme name in Id and the
                        // CategoryHeader type.
                        items.Add (new TitleTemplate () { Type = TitleItemType.CategoryHeader, Id = cat.Theme});

                        foreach (TitleTemplate t in cat.Templates)
                        {
                            // Marks every real template while flattening; Type is not serialized,
                            // so it is set only once Items has been read.
                            t.Type = TitleItemType.Template;
                        }
                        items.AddRange (cat.Templates);
                    }

                    _Items = items.ToArray ();
                 }
                return _Items;
            }
        }
    }
}
