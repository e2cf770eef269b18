using System;
using System.Linq;
using System.Windows;
using Newtonsoft.Json;

namespace FBEditorControls.MovieObjects
{
    public class MOBase : ICloneable
    {
        // MOBase is the base class for any Movie Object (audio, video, image, text)
        // It will contain properties that are common for all Movie Objects (MO-s)
        // And it is the class from which all Movie Obejcts will be derived from


        // Movie object needs to know the MovieObject to which it belongs to
        // We are not interested in serializing Owner of Movie Object as JSON,
        // because Owner will be serialized as MovieObject and here we will hold just the reference
        // that is why we mark it with attribute [JsonIgnore]
        [JsonIgnore]
        public MovieObject Owner;

        // we need to define clone, so we can easily clone all derieved classe MOBase
        public object Clone()
        {
            // This is a shallow copy. Owner and any reference-type fields are shared with the
            // clone, not duplicated.
            return this.MemberwiseClone();
        }

        public FBEditorCore.TFBMovieObjectType MOType
        {
            get
            {
                return GetMOType();
            }
        }

        protected virtual FBEditorCore.TFBMovieObjectType GetMOType()
        {
            return FBEditorCore.TFBMovieObjectType.None;
        }

        /// <summary>
        /// Maps a movie object type to its concrete class, for use when rebuilding objects by type.
        /// It returns null for unknown or unmapped types.
        /// </summary>
        public static Type GetTypeFromMOType(FBEditorCore.TFBMovieObjectType moType)
        {
            switch (moType)
            {
                case FBEditorCore.TFBMovieObjectType.Video:
                    return typeof(MOVideo);
                case FBEditorCore.TFBMovieObjectType.Audio:
                    return typeof(MOAudio);
                case FBEditorCore.TFBMovieObjectType.TextImage:
                    return typeof(MOImage);
                default:
                    return null;
            }
        }
        
        public string TypeName
        {
            get
            {
                return GetTypeName();
            }
        }

        /// <summary>
        /// The base returns an empty name, and derived types override it.
        /// </summary>
        protected virtual string GetTypeName()
        {
            return "";
        }

        public virtual void SetDefault()
        {
        }
    }
}
