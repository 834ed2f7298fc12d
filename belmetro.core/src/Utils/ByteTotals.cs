namespace belmetro.core.Utils;

/// <summary>Bytes moved by a connection so far, payload and protocol overhead apart.</summary>
public readonly record struct ByteTotals(long UploadPayload, long UploadOverhead, long DownloadPayload, long DownloadOverhead);
