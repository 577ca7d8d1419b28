/*
 * Uploads one local file over SFTP with SSH.NET, using the host, port and credentials from
 * SftpProperties. It first creates the remote folder chain one level at a time, then streams the
 * file into the last level. Any exception, cancellation included, is logged and turned into a
 * false result instead of being thrown.
 */
using Renci.SshNet;

namespace HTTPProtocol.Helpers;

public class SftpDownloader
{
    private readonly Serilog.ILogger log = Serilog.Log.ForContext(typeof(SftpDownloader));
    private readonly SftpProperties _properties;

    public SftpDownloader(SftpProperties properties)
    {
        _properties = properties;
    }

    /// <summary>
    /// Creates each missing level of remoteDir, then uploads the file into it. Returns false, and
    /// logs why, on any failure.
    /// </summary>
    public async Task<bool> UploadFile(string remoteDir, string remoteFileName, string localFilePath, CancellationToken token)
    {
        try
        {
            // A new connection is made for each upload and disposed when the try block ends, on
            // failure too.
            using var client = new SftpClient(_properties.Host, _properties.Port, _properties.Username, _properties.Password);
            await client.ConnectAsync(token);

            var targetDir = remoteDir.TrimEnd('/');
            var levels = targetDir.Split('/');
            // For "/a/b/" the trim gives "/a/b" and the parts "", "a", "b", so the prefixes are
            // "", "/a" and "/a/b". The empty first prefix of an absolute path is skipped by the
            // check below, and a relative "x/y" gives "x" and then "x/y".
            for (var i = 1; i <= levels.Length; i++)
            {
                var dir = string.Join('/', levels[..i]);
                if (dir != "" && !await client.ExistsAsync(dir, token))
                    await client.CreateDirectoryAsync(dir, token);
            }

            await using var file = File.OpenRead(localFilePath);
            // targetDir has been trimmed, so a remoteDir ending in '/' still gives a single
            // separator before the file name.
            await client.UploadFileAsync(file, $"{targetDir}/{remoteFileName}", token);
            log.Information($"Uploaded {localFilePath} to {remoteDir}");
            return true;
        }
        catch (Exception e)
        {
            log.Error(e, $"error uploading {localFilePath} to {_properties.Host}:{_properties.Port} {remoteDir}");
            return false;
        }
    }

    public class SftpProperties
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
