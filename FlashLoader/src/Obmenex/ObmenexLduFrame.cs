/*
 * The link-level view of a frame: whether the device answers it.
 */
namespace Talvevan.Obmenex
{
    public abstract class ObmenexLduFrame
    {
        public enum eLduFrameType
        {
            eLDU_FRAME_TYPE_DATA_EXPECTING_REPLY,
            eLDU_FRAME_TYPE_DATA_NOT_EXPECTING_REPLY
        }

        public eLduFrameType LduFrameType { get; protected set; }
    }
}
