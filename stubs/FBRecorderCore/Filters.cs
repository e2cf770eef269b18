// Stand-in for the filter and wave-form parameter types of the maker's capture engine (FBRecorderCore):
// they only carry what the callers set.
using System;
using System.Collections.Generic;

namespace FBRecorderCore
{
    public class TFBVideoFilterParametersCore
    {
        public const string key_video_filter_id_core = "video_filter_id";
        public const string key_filter_unique_name_core = "filter_unique_name";
        public const string key_graphic_effect_type_core = "graphic_effect_type";
        public const string key_shadows_core = "shadows";
        public const string key_highlights_core = "highlights";
        public const string key_temperature_core = "temperature";
        public const string key_crop_x_core = "crop_x";
        public const string key_crop_y_core = "crop_y";
        public const string key_crop_width_core = "crop_width";
        public const string key_crop_height_core = "crop_height";
        public const string key_dst_format_core = "dst_format";
        public const string key_dst_width_core = "dst_width";
        public const string key_dst_height_core = "dst_height";
        public const string key_flip_type_core = "flip_type";
        public const string key_background_type_core = "background_type";
        public const string key_background_image_id_core = "background_image_id";
        public const string key_background_color_core = "background_color";
        public const string key_background_blur_effect_core = "background_blur_effect";
        public const string key_blur_iterations_core = "blur_iterations";
        public const string key_blur_kernel_size_core = "blur_kernel_size";
        public const string key_blur_mask_core = "blur_mask";
        public const string key_gaussian_blur_sigma_core = "gaussian_blur_sigma";
        public const string key_mask_kernel_size_core = "mask_kernel_size";
        public const string key_nn_models_path_core = "nn_models_path";
        public const string key_nn_paths_core = "nn_paths";
        public const string key_nn_provider_type_core = "nn_provider_type";
        public const string key_nn_subprovider_type_core = "nn_subprovider_type";
        public const string key_nn_video_adapter_index_core = "nn_video_adapter_index";
        public const string key_nn_model_name_id_core = "nn_model_name_id";
        public const string key_nn_inference_every_nth_frame_core = "nn_inference_every_nth_frame";
        public const string key_onnx_mask_threshold_core = "onnx_mask_threshold";
        public const string key_onnx_mask_image_id_core = "onnx_mask_image_id";
        public const string key_MklDnnBackgroundRemovalCPUType_core = "MklDnnBackgroundRemovalCPUType";

        public Dictionary<string, object> dictParameters = new Dictionary<string, object>();
    }

    public class TFBAudioFilterParametersCore
    {
        public const string key_audio_filter_id_core = "audio_filter_id";
        public const string key_volume_level_percents_core = "volume_level_percents";
        public const string key_denoise_rnn_model_core = "denoise_rnn_model";
        public const string key_noise_reduction_rate_core = "noise_reduction_rate";

        public Dictionary<string, object> dictParameters = new Dictionary<string, object>();
    }

    /// <summary>A wave-form file the recorder is asked to write next to the recording.</summary>
    public class TWaveFormCore
    {
        public string sFilename;
        public Tuple<int, int> tEverySec;
    }
}
