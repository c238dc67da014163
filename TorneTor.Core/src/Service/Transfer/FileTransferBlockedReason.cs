/*
 * Reasons a file transfer can be blocked; exceeded disk space is the only one.
 */
namespace TorneTor.Service.Transfer;

public enum FileTransferBlockedReason
{
    DISK_SPACE_EXCEEDED
}
