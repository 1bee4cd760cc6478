/*
 * Result of AGVCancelTask: an int code, which the example prints, and a string payload.
 */
namespace Bridedex.iWCS.Model
{
    public class StatusEntity
    {
        public int code { get; set; }
        public string Data { get; set; }
    }
}
