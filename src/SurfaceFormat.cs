/*
 * Pixel layouts passed from the .tex reader to both writers; Bgr565 is the zero value.
 */
namespace NexTexC
{
    public enum SurfaceFormat
    {
        Bgr565,
        Bgr32,
        Color,
        Dxt1,
        Dxt3
    }
}
