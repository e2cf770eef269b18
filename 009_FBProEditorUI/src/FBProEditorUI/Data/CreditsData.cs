/*
 * Holds the user's remaining transcription credits, fetched from the CDS service, and turns them
 * into localized remaining-time notes for subtitles, translation, voiceover and filler-word
 * removal. Creating the object, UpdateLicenseState and UpdateCredits all start the same
 * asynchronous fetch, and only one runs at a time. When the fetch ends, Credits is set,
 * AreCreditsUpdated turns true, every note is rebuilt and CreditsUpdatedEvent fires. The cost
 * helpers convert between durations and credits using a per-minute rate chosen by CreditsMode.
 */
using PrideVex;
using BBLogLibraryCore;
using FBProEditorUI.Properties;
using FBUtils;
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace FBProEditorUI.Data
{
    public class CreditsData : BBModelBase
    {
        public delegate void CreditsUpdatedEventHandler(uint CreditsAvailable);

        bool _AreCreditsUpdated;
        uint _Credits;
        string _AutoSubtitlesNote;
        string _AutoSubtitlesNoteShort;
        string _AutoTranslateNote;
        string _AutoTranslateNoteShort;
        string _AutoSubtitlesWithTranslateNote;
        string _AutoSubtitlesWithTranslateNoteShort;
        string _AIVoiceoverNote;
        string _AIVoiceoverWithTranslateNote;
        string _AIFillerWordsRemovalNote;

        public CreditsUpdatedEventHandler CreditsUpdatedEvent { get; set; }
        public Task UpdateCreditsTask { get; private set; }

        public bool AreCreditsUpdated
        {
            get => _AreCreditsUpdated;
            private set => SetProperty(ref _AreCreditsUpdated, value);
        }
        
        public uint Credits
        {
            get => _Credits;
            private set => SetProperty(ref _Credits, value);
        }

        public string AutoSubtitlesNote
        {
            get => _AutoSubtitlesNote;
            private set => SetProperty(ref _AutoSubtitlesNote, value);
        }

        public string AutoSubtitlesNoteShort
        {
            get => _AutoSubtitlesNoteShort;
            private set => SetProperty(ref _AutoSubtitlesNoteShort, value);
        }

        public string AutoTranslateNote
        {
            get => _AutoTranslateNote;
            private set => SetProperty(ref _AutoTranslateNote, value);
        }

        public string AutoTranslateNoteShort
        {
            get => _AutoTranslateNoteShort;
            private set => SetProperty(ref _AutoTranslateNoteShort, value);
        }

        public string AutoSubtitlesWithTranslateNote
        {
            get => _AutoSubtitlesWithTranslateNote;
            private set => SetProperty(ref _AutoSubtitlesWithTranslateNote, value);
        }

        public string AutoSubtitlesWithTranslateNoteShort
        {
            get => _AutoSubtitlesWithTranslateNoteShort;
            private set => SetProperty(ref _AutoSubtitlesWithTranslateNoteShort, value);
        }

        public string AIVoiceoverNote
        {
            get => _AIVoiceoverNote;
            private set => SetProperty(ref _AIVoiceoverNote, value);
        }

        public string AIVoiceoverWithTranslateNote
        {
            get => _AIVoiceoverWithTranslateNote;
            private set => SetProperty(ref _AIVoiceoverWithTranslateNote, value);
        }

        public string AIFillerWordsRemovalNote
        {
            get => _AIFillerWordsRemovalNote;
            private set => SetProperty(ref _AIFillerWordsRemovalNote, value);
        }

        /// <summary>
        /// Credits charged per minute, indexed by the integer value of a CreditsMode. Combined
        /// features add two rates, as UpdateNotes does, and a mode whose value falls outside the
        /// array throws.
        /// </summary>
        public static readonly uint[] CreditsPerMinute = new uint[] { 5, 8, 5 };

        public CreditsData()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // The fetch starts here and is not awaited. Until it finishes, Credits is 0 and
            // AreCreditsUpdated is false; callers can wait on UpdateCreditsTask.
            UpdateCredits();
            
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        internal void UpdateLicenseState()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            
            UpdateCredits();
            
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private uint GetCreditsFromDuration(int duration, uint creditsPerMinute)
        {
            // The duration is converted from seconds to minutes and rounded up, with a minimum of
            // one credit. For example, 90 seconds at 5 per minute is 1.5 * 5 = 7.5, charged as 8,
            // and 0 seconds still costs 1.
            return Math.Max((uint)Math.Ceiling((double)duration / 60 * creditsPerMinute), 1u);
        }

        public uint GetCreditsFromDuration(CreditsMode mode, int duration)
        {
            return GetCreditsFromDuration(duration, CreditsPerMinute[(int)mode]);
        }

        public uint GetMinutesLeft(CreditsMode mode)
        {
            // Integer division rounds down, and the result is then raised to at least 1. So 12
            // credits at 5 per minute report 2 minutes, and 3 or even 0 credits report 1.
            return (uint)Math.Max(Credits / CreditsPerMinute[(int)mode], 1);
        }

        public uint GetMinutesLeft(CreditsMode[] modes)
        {
            // Each mode's minutes are computed separately and added, not from one combined rate,
            // so each mode's one-minute minimum counts; with 0 credits, two modes report 2.
            return (uint)modes.Sum(x => GetMinutesLeft(x));
        }

        public void UpdateCredits()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // A fetch still in flight is reused rather than restarted, so repeated calls do not
            // send parallel requests. A completed task, even a faulted one, allows a new fetch.
            if (UpdateCreditsTask == null || UpdateCreditsTask.IsCompleted)
            {
                UpdateCreditsTask = UpdateCreditsInternal();
            }
            
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void UpdateNotes()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Each block below follows the same recipe: pick a per-minute rate, derive whole
            // minutes and total seconds from Credits, and show seconds only when less than a
            // minute remains. With 3 credits at 5 per minute, minutesLeft is 0 and secondsLeft is
            // 3 * 60 / 5 = 36, so the seconds text is used; with 12 credits the minutes text shows
            // 2.
            uint creditsPerMin = CreditsPerMinute[(int)CreditsMode.Subtitles];
            uint secondsLeft = Credits * 60 / creditsPerMin;
            uint minutesLeft = (uint)(Credits / creditsPerMin);
            // A limited license gets feature-specific texts with a separate short form. Otherwise
            // one generic text, giving the time and the raw Credits count, is reused for the long
            // note, the short note and filler-word removal.
            if (FBCommon.IsLicenseLimited)
            {
                AutoSubtitlesNote = (minutesLeft <= 0) ? string.Format(Resources.seconds_transcription_remaining_p, secondsLeft) : string.Format(Resources.minutes_transcription_remaining_p, minutesLeft);
                AutoSubtitlesNoteShort = (minutesLeft <= 0) ? string.Format(Resources.secs_transcription_remain_p, secondsLeft) : string.Format(Resources.mins_transcription_remain_p, minutesLeft);
                AIFillerWordsRemovalNote = (minutesLeft <= 0) ? string.Format(Resources.secs_AI_filler_words_removal_remain_p, secondsLeft) : string.Format(Resources.mins_AI_filler_words_removal_remain_p, minutesLeft);
            }
            else
            {
                AutoSubtitlesNote = (minutesLeft <= 0) ? string.Format(Resources.seconds_credits_remaining_p, secondsLeft, Credits) : string.Format(Resources.minutes_credits_remaining_p, minutesLeft, Credits);
                AutoSubtitlesNoteShort = AutoSubtitlesNote;
                AIFillerWordsRemovalNote = AutoSubtitlesNote;
            }

            creditsPerMin = CreditsPerMinute[(int)CreditsMode.Translation];
            secondsLeft = Credits * 60 / creditsPerMin;
            minutesLeft = (uint)(Credits / creditsPerMin);
            if (FBCommon.IsLicenseLimited)
            {
                AutoTranslateNote = (minutesLeft <= 0) ? string.Format(Resources.seconds_translation_remaining_p, secondsLeft) : string.Format(Resources.minutes_translation_remaining_p, minutesLeft);
                AutoTranslateNoteShort = (minutesLeft <= 0) ? string.Format(Resources.secs_translation_remain_p, secondsLeft) : string.Format(Resources.mins_translation_remain_p, minutesLeft);
            }
            else
            {
                AutoTranslateNote = (minutesLeft <= 0) ? string.Format(Resources.seconds_credits_remaining_p, secondsLeft, Credits) : string.Format(Resources.minutes_credits_remaining_p, minutesLeft, Credits);
                AutoTranslateNoteShort = AutoTranslateNote;
            }

            // Subtitles with translation cost both rates per minute, so the same credits last
            // fewer minutes. The limited-license texts reuse the transcription wording.
            creditsPerMin = CreditsPerMinute[(int)CreditsMode.Subtitles] + CreditsPerMinute[(int)CreditsMode.Translation];
            secondsLeft = Credits * 60 / creditsPerMin;
            minutesLeft = (uint)(Credits / creditsPerMin);
            if (FBCommon.IsLicenseLimited)
            {
                AutoSubtitlesWithTranslateNote = (minutesLeft <= 0) ? string.Format(Resources.seconds_transcription_remaining_p, secondsLeft) : string.Format(Resources.minutes_transcription_remaining_p, minutesLeft);
                AutoSubtitlesWithTranslateNoteShort = (minutesLeft <= 0) ? string.Format(Resources.secs_transcription_remain_p, secondsLeft) : string.Format(Resources.mins_transcription_remain_p, minutesLeft);
            }
            else
            {
                AutoSubtitlesWithTranslateNote = (minutesLeft <= 0) ? string.Format(Resources.seconds_credits_remaining_p, secondsLeft, Credits) : string.Format(Resources.minutes_credits_remaining_p, minutesLeft, Credits);
                AutoSubtitlesWithTranslateNoteShort = AutoSubtitlesWithTranslateNote;
            }

            creditsPerMin = CreditsPerMinute[(int)CreditsMode.AIVoiceover];
            secondsLeft = Credits * 60 / creditsPerMin;
            minutesLeft = (uint)(Credits / creditsPerMin);
            if (FBCommon.IsLicenseLimited)
            {
                AIVoiceoverNote = (minutesLeft <= 0) ? string.Format(Resources.secs_AI_voiceover_generation_remain_p, secondsLeft) : string.Format(Resources.mins_AI_voiceover_generation_remain_p, minutesLeft);
            }
            else
            {
                AIVoiceoverNote = (minutesLeft <= 0) ? string.Format(Resources.seconds_credits_remaining_p, secondsLeft, Credits) : string.Format(Resources.minutes_credits_remaining_p, minutesLeft, Credits);
            }
            
            // Voiceover with translation also adds two rates and reuses the voiceover wording.
            creditsPerMin = CreditsPerMinute[(int)CreditsMode.AIVoiceover] + CreditsPerMinute[(int)CreditsMode.Translation];
            secondsLeft = Credits * 60 / creditsPerMin;
            minutesLeft = (uint)(Credits / creditsPerMin);
            if (FBCommon.IsLicenseLimited)
            {
                AIVoiceoverWithTranslateNote = (minutesLeft <= 0) ? string.Format(Resources.secs_AI_voiceover_generation_remain_p, secondsLeft) : string.Format(Resources.mins_AI_voiceover_generation_remain_p, minutesLeft);
            }
            else
            {
                AIVoiceoverWithTranslateNote = (minutesLeft <= 0) ? string.Format(Resources.seconds_credits_remaining_p, secondsLeft, Credits) : string.Format(Resources.minutes_credits_remaining_p, minutesLeft, Credits);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        async Task UpdateCreditsInternal()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            
            // Credits is zeroed before the request, so it stays 0 while waiting, on a null
            // response and on a non-success result. An exception from the client ends the task
            // before AreCreditsUpdated, the notes or the event are touched.
            Credits = 0;

            using (var client = new CDSRestClient(FBConst.CDSUrl))
            {
                // The blocking client call runs on the thread pool, and a missing license key is
                // passed on as null.
                var resp = await Task.Run(() => client.GetUserFeatureCredits(FBCommon.LicenseDetails?.LicenceInfo?.Key, UserFeatureCreditsTypes.Transcriptions));
                if (resp == null)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "client.GetUserFeatureCredits returned null");
                }
                else if (resp.Result != UserFeatureCreditsResult.Success)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "client.GetUserFeatureCredits returned {0}", resp.Result);
                }
                else
                {
                    Credits = resp.CreditsCount;
                }
            }

            // This is set after every completed fetch, failed ones included, so it shows that an
            // answer arrived, not that Credits holds a real count.
            AreCreditsUpdated = true;

            UpdateNotes();

            // Notes are rebuilt before the event fires, so handlers read notes that match the
            // credits they receive.
            CreditsUpdatedEvent?.Invoke(Credits);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", Credits);
        }
    }
}
