/*
 * Enumerates the kinds of change recorded for a picture during input or output.
 */
namespace TorsaLio.Io;

public enum PictureChange
{
    None,
    Downsampled,
    Converted,
    TiffKept,
}
