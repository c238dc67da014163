/*
 * Row shape of the FileTransfer table: Status and Priority can be changed after creation, and the
 * other properties are init-only.
 */
using TorneTor.Persistence.Registry;

namespace TorneTor.Persistence.FileTransfer;

public class FileTransfer
{
	public string Id { get; init; }
	public string RegistryId { get; init; }
	public FileTransferDirection Direction { get; init; }
	public FileTransferStatus Status { get; set; }
	public int Priority { get; set; }
}
