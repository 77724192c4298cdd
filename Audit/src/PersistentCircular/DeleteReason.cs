/*
 * Lists why entries were deleted, with NoneDeleted as the zero default.
 */
namespace PersistentCircular
{
    public enum DeleteReason { NoneDeleted, Overwritten, Exported }


}
