/*
 * Holds an online music catalog loaded from JSON, where only Genres, Tracks and the tracks' plain
 * properties come from the data and the JsonIgnore members are computed. Categories are built once
 * by grouping tracks under each genre they list. Playback goes through the library, which stops
 * every track before starting one, so at most one track it started is playing. Each track owns a
 * lazily created audio player and mirrors its state into AudioPlayerState for the UI.
 */
using PrideVex;
using BBCustomControlsNew;
using FBThirdPartyToolkit;
using FBProEditorUI.MovieObjects;
using FBUtils;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace FBProEditorUI.Data
{
	public class MusicTrack : BBModelBase
	{
		AudioPlayerCore.State _AudioPlayerState;
		AudioPlayerCore audioPlayer;
		public string Id { get; set; }
		public string File { get; set; }
		public string[] Genres { get; set; }
		public double Duration { get; set; }
		public string Thumbnail { get; set; }

		[JsonIgnore]
		public string Title => Properties.Resources.ResourceManager.GetString("Music_" + Id, Properties.Resources.Culture);

		[JsonIgnore]
		public string FileUrl => FBConst.Mp3Url + "/" + File;

		[JsonIgnore]
		public string Thumb => FBConst.Mp3Url + "/JPEG/" + Thumbnail;

		[JsonIgnore]
		public string DurationStr => FBCommon.GetDurationStr(Duration);

		[JsonIgnore]
		public AudioPlayerCore.State AudioPlayerState
		{
			get
			{
				return _AudioPlayerState;
			}
			set
			{
				SetProperty(ref _AudioPlayerState, value, nameof(AudioPlayerState));
			}
		}

		[JsonIgnore]
		public UsageStatAction UsageStatAction
		{
			get
			{
				// Genres are tested in a fixed order, so a track listed in both genres reports the
				// ambient action.
				if (Genres.Contains("Ambient_and_Chill"))
				{
					return UsageStatAction.EditorAmbientChillAudioAdded;
				}
				if (Genres.Contains("Beats_and_Lofi"))
				{
					return UsageStatAction.EditorBeatsLoFiAudioAdded;
				}
				return UsageStatAction.EditorOtherAudioAdded;
			}
		}

		public void StartPlay()
		{
			if (audioPlayer == null)
			{
				// Shows Download until the new player reports its own states through OnStateEvent.
				AudioPlayerState = AudioPlayerCore.State.Download;
				audioPlayer = new AudioPlayerCore(FileUrl);
				audioPlayer.StateEvent += OnStateEvent;
			}
			audioPlayer.Play();
		}

		public void StopPlay()
		{
			if (audioPlayer != null)
			{
				// Detaches the handler before stopping, so any event raised by Stop is not handled
				// here and the state is set to Stop directly.
				audioPlayer.StateEvent -= OnStateEvent;
				audioPlayer.Stop();
				audioPlayer = null;
			}
			AudioPlayerState = AudioPlayerCore.State.Stop;
		}

		void OnStateEvent(AudioPlayerCore.State state)
		{
			// An error is reported as Stop, and a stopped player is dropped, so the next StartPlay
			// creates a fresh player.
			if (state == AudioPlayerCore.State.Error)
			{
				state = AudioPlayerCore.State.Stop;
			}
			if (state == AudioPlayerCore.State.Stop)
			{
				audioPlayer = null;
			}			
			AudioPlayerState = state;
		}
	}


	public class MusicCategory
	{
		string genre;
		[JsonIgnore]
		public string Title => Properties.Resources.ResourceManager.GetString(genre, Properties.Resources.Culture);

		[JsonIgnore]
		public string Thumb => "/Images/MusicCategories/" + genre + ".png";
		public MusicTrack[] Tracks { get; private set; }

		public override string ToString()
		{
			return Title;
		}

		public MusicCategory(string genre, MusicTrack[] tracks)
		{
			this.genre = genre;
			Tracks = tracks;
		}
	}

	public class MusicLibrary : BBModelBase
	{
		MusicCategory _SelectedCategory;
		MusicCategory[] _Categories;
		bool isPlaying;

		[JsonIgnore]
		public MusicCategory SelectedCategory
		{
			get
			{
				return _SelectedCategory;
			}
			set
			{
				if (SetProperty(ref _SelectedCategory, value, nameof(SelectedCategory)))
				{
					OnPropertyChanged(nameof(HasSelectedCategory));
				}
			}
		}

		public bool HasSelectedCategory
		{
			get
			{
				return _SelectedCategory != null;
			}
			set
			{
				// Setting true selects the first category and setting false clears the selection;
				// the SelectedCategory setter raises the change notifications.
				if (HasSelectedCategory != value)
				{
					SelectedCategory = value ? Categories.FirstOrDefault() : null;
				}
			}
		}

		[JsonIgnore]
		public MusicCategory[] Categories
		{
			get
			{
				if (_Categories == null)
				{
					// Built once on first access: a track appears in every category whose genre it
					// lists, and later changes to Genres or Tracks do not rebuild the list.
					_Categories = Genres.Select(x => new MusicCategory(x, Tracks.Where(y => y.Genres.Contains(x)).ToArray())).ToArray();
				}
				return _Categories;
			}
		}
		public string[] Genres { get; set; }
		public MusicTrack[] Tracks { get; set; }

		public void StartPlay(MusicTrack track)
		{
			if (track != null)
			{
				// The library does not record which track is playing, so StopPlay stops every
				// track before the new one starts.
				StopPlay();
				isPlaying = true;
				track.StartPlay();
			}
		}

		public void StopPlay()
		{
			if (isPlaying)
			{
				foreach (var t in Tracks)
				{
					t.StopPlay();
				}
				isPlaying = false;
			}
		}
	}
}
