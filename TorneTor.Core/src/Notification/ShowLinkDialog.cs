/*
 * Delegate type for a callback that takes a user, a document and a file path and returns nothing.
 */
namespace TorneTor.Notification;

public delegate void ShowLinkDialog(string userId, string documentId, string documentName, string filePath);
