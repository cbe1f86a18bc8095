/*
 * Transfer direction and the states an SFTP job can be in.
 */
namespace MRemoteWin.Core;

public enum SftpDirection { Upload, Download }
public enum SftpJobState { Queued, Running, Cancelling, Completed, Failed, Cancelled }
