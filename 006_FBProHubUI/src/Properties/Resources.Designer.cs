namespace FBProHubUI.Properties
{
    /// <summary>The hub's strings, read from Resources.resx (FBProHubUI.Properties.Resources.resources).</summary>
    public class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager("FBProHubUI.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        public static global::System.Globalization.CultureInfo Culture { get; set; }

        public static string Access_to_the_clipboard_is_being_blocked_by_another_application => ResourceManager.GetString("Access_to_the_clipboard_is_being_blocked_by_another_application", Culture);
        public static string Add_to_Project => ResourceManager.GetString("Add_to_Project", Culture);
        public static string Are_you_sure_you_want_to_delete_the_video_q => ResourceManager.GetString("Are_you_sure_you_want_to_delete_the_video_q", Culture);
        public static string Cannot_import_file => ResourceManager.GetString("Cannot_import_file", Culture);
        public static string Checking_d => ResourceManager.GetString("Checking_d", Culture);
        public static string Close => ResourceManager.GetString("Close", Culture);
        public static string Close_the_editor_window_before_p => ResourceManager.GetString("Close_the_editor_window_before_p", Culture);
        public static string Continue => ResourceManager.GetString("Continue", Culture);
        public static string Copy_format => ResourceManager.GetString("Copy_format", Culture);
        public static string Copying_files_d => ResourceManager.GetString("Copying_files_d", Culture);
        public static string Copyright_year_p => ResourceManager.GetString("Copyright_year_p", Culture);
        public static string Created_p => ResourceManager.GetString("Created_p", Culture);
        public static string Delete => ResourceManager.GetString("Delete", Culture);
        public static string Delete_recording_q => ResourceManager.GetString("Delete_recording_q", Culture);
        public static string Dialog_image_filter => ResourceManager.GetString("Dialog_image_filter", Culture);
        public static string Dimensions_format => ResourceManager.GetString("Dimensions_format", Culture);
        public static string Download_complete => ResourceManager.GetString("Download_complete", Culture);
        public static string Downloading_update => ResourceManager.GetString("Downloading_update", Culture);
        public static string Downloading_update_perc => ResourceManager.GetString("Downloading_update_perc", Culture);
        public static string Duplicate => ResourceManager.GetString("Duplicate", Culture);
        public static string Edited_p => ResourceManager.GetString("Edited_p", Culture);
        public static string Enter_your_license_key => ResourceManager.GetString("Enter_your_license_key", Culture);
        public static string Export => ResourceManager.GetString("Export", Culture);
        public static string Export_complete => ResourceManager.GetString("Export_complete", Culture);
        public static string Exporting_your_audio_Please_wait_d => ResourceManager.GetString("Exporting_your_audio_Please_wait_d", Culture);
        public static string Exporting_your_video_Please_wait_d => ResourceManager.GetString("Exporting_your_video_Please_wait_d", Culture);
        public static string FPS_format => ResourceManager.GetString("FPS_format", Culture);
        public static string Failed_deleting_file => ResourceManager.GetString("Failed_deleting_file", Culture);
        public static string Failed_deleting_folder => ResourceManager.GetString("Failed_deleting_folder", Culture);
        public static string Failed_downloading_update => ResourceManager.GetString("Failed_downloading_update", Culture);
        public static string Failed_loading_image => ResourceManager.GetString("Failed_loading_image", Culture);
        public static string Failed_loading_video => ResourceManager.GetString("Failed_loading_video", Culture);
        public static string Failed_opening_project => ResourceManager.GetString("Failed_opening_project", Culture);
        public static string Failed_performing_operation => ResourceManager.GetString("Failed_performing_operation", Culture);
        public static string Failed_reading_file => ResourceManager.GetString("Failed_reading_file", Culture);
        public static string Flashback_5_movie_p => ResourceManager.GetString("Flashback_5_movie_p", Culture);
        public static string Flashback_found_projects_created_with_Pro_v5 => ResourceManager.GetString("Flashback_found_projects_created_with_Pro_v5", Culture);
        public static string Flashback_found_videos_recorded_with_Flashback_Express_version_6 => ResourceManager.GetString("Flashback_found_videos_recorded_with_Flashback_Express_version_6", Culture);
        public static string Flashback_open_video_error_exclusive => ResourceManager.GetString("Flashback_open_video_error_exclusive", Culture);
        public static string Imported_projects => ResourceManager.GetString("Imported_projects", Culture);
        public static string Imported_videos => ResourceManager.GetString("Imported_videos", Culture);
        public static string Importing_Flashback_Express_6_videos_d => ResourceManager.GetString("Importing_Flashback_Express_6_videos_d", Culture);
        public static string Importing_Flashback_Pro_5_projects_d => ResourceManager.GetString("Importing_Flashback_Pro_5_projects_d", Culture);
        public static string Importing_Flashback_Pro_Project => ResourceManager.GetString("Importing_Flashback_Pro_Project", Culture);
        public static string Last_2_days_p => ResourceManager.GetString("Last_2_days_p", Culture);
        public static string Last_5_days_p => ResourceManager.GetString("Last_5_days_p", Culture);
        public static string Last_day_p => ResourceManager.GetString("Last_day_p", Culture);
        public static string Last_two_sessions_p => ResourceManager.GetString("Last_two_sessions_p", Culture);
        public static string Later => ResourceManager.GetString("Later", Culture);
        public static string License_file_filter => ResourceManager.GetString("License_file_filter", Culture);
        public static string Merging_recordings_c => ResourceManager.GetString("Merging_recordings_c", Culture);
        public static string OK => ResourceManager.GetString("OK", Culture);
        public static string Open_file_location => ResourceManager.GetString("Open_file_location", Culture);
        public static string Open_in_Editor => ResourceManager.GetString("Open_in_Editor", Culture);
        public static string Open_project => ResourceManager.GetString("Open_project", Culture);
        public static string Opening_project_this_may_take_some_time_d => ResourceManager.GetString("Opening_project_this_may_take_some_time_d", Culture);
        public static string Opening_this_project_will_close_your_current_project => ResourceManager.GetString("Opening_this_project_will_close_your_current_project", Culture);
        public static string Rename => ResourceManager.GetString("Rename", Culture);
        public static string Report_a_problem => ResourceManager.GetString("Report_a_problem", Culture);
        public static string Restart_Flashback_to_install_updates => ResourceManager.GetString("Restart_Flashback_to_install_updates", Culture);
        public static string Restart_Now => ResourceManager.GetString("Restart_Now", Culture);
        public static string Restore_recordings_c => ResourceManager.GetString("Restore_recordings_c", Culture);
        public static string Select_image => ResourceManager.GetString("Select_image", Culture);
        public static string Select_license_file => ResourceManager.GetString("Select_license_file", Culture);
        public static string Subscription_past_due_date_warning_p => ResourceManager.GetString("Subscription_past_due_date_warning_p", Culture);
        public static string Thanks_Flashback_is_unlocked => ResourceManager.GetString("Thanks_Flashback_is_unlocked", Culture);
        public static string Thanks_Youve_changed_the_license => ResourceManager.GetString("Thanks_Youve_changed_the_license", Culture);
        public static string Thanks_for_buying_p => ResourceManager.GetString("Thanks_for_buying_p", Culture);
        public static string The_FBR_file_needs_to_be_updated_before_it_can_be_imported => ResourceManager.GetString("The_FBR_file_needs_to_be_updated_before_it_can_be_imported", Culture);
        public static string The_video_file_does_not_exist => ResourceManager.GetString("The_video_file_does_not_exist", Culture);
        public static string This_file_is_already_attached => ResourceManager.GetString("This_file_is_already_attached", Culture);
        public static string Today => ResourceManager.GetString("Today", Culture);
        public static string Version_n_is_available => ResourceManager.GetString("Version_n_is_available", Culture);
        public static string Version_p => ResourceManager.GetString("Version_p", Culture);
        public static string Videos => ResourceManager.GetString("Videos", Culture);
        public static string Your_Flashback_installation_is_incomplete => ResourceManager.GetString("Your_Flashback_installation_is_incomplete", Culture);
        public static string Your_Flashback_upgrade_is_incomplete => ResourceManager.GetString("Your_Flashback_upgrade_is_incomplete", Culture);
        public static string Your_logs_have_been_sent => ResourceManager.GetString("Your_logs_have_been_sent", Culture);
        public static string Your_report_is_incomplete => ResourceManager.GetString("Your_report_is_incomplete", Culture);
        public static string deleting => ResourceManager.GetString("deleting", Culture);
        public static string duplicating => ResourceManager.GetString("duplicating", Culture);
        public static string n_sessions => ResourceManager.GetString("n_sessions", Culture);
        public static string one_day_ago => ResourceManager.GetString("one_day_ago", Culture);
        public static string one_month_ago => ResourceManager.GetString("one_month_ago", Culture);
        public static string one_session => ResourceManager.GetString("one_session", Culture);
        public static string one_week_ago => ResourceManager.GetString("one_week_ago", Culture);
        public static string one_year_ago => ResourceManager.GetString("one_year_ago", Culture);
        public static string opening => ResourceManager.GetString("opening", Culture);
        public static string renaming => ResourceManager.GetString("renaming", Culture);
        public static string x_days_ago => ResourceManager.GetString("x_days_ago", Culture);
        public static string x_months_ago => ResourceManager.GetString("x_months_ago", Culture);
        public static string x_weeks_ago => ResourceManager.GetString("x_weeks_ago", Culture);
        public static string x_years_ago => ResourceManager.GetString("x_years_ago", Culture);
    }
}
