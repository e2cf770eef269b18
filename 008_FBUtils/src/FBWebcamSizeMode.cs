/*
 * Three size choices; Small is 0, so unset values default to Small.
 */
namespace FBUtils {
  public enum FBWebcamSizeMode {
    Small,
    Medium,
    Large
  }
}
