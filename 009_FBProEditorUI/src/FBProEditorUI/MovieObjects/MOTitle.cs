/*
 * Title object that stores only a template id and finds the matching TitleTemplate on demand in
 * its owner's title library. When SetProperty reports a change to the id, a change notice for
 * Template is raised too.
 */
using BBLogLibraryCore;
using FBProEditorUI.Data;
using Newtonsoft.Json;
using System.Linq;
using System.Windows;

namespace FBProEditorUI.MovieObjects
{
    public class MOTitle : MOVisualGroupBase
    {
        string _TemplateId;

        public string TemplateId
        {
            get => _TemplateId;
            set
            {
                if (SetProperty<string>(ref _TemplateId, value))
                    OnPropertyChanged(nameof(Template));
            }
        }
        [JsonIgnore]
        public TitleTemplate Template
        {
            get
            {
                MovieObject owner = Owner;
                if (owner == null)
                    return null;
                // Null when no library item has an Id equal to TemplateId.
                return
                    owner.moManager.MainParams.TitleLibrary.Items
                        .FirstOrDefault(x => x.Id == TemplateId);
            }
        }
    }
}
