namespace LorraRex
{
    // The permission bits travel in logical URLs as a number, so the enum has no named members.
    public enum FilesystemPermission : uint
    {
    }
}
