/*
 * Lists the external storage providers and the transports used to reach them. Both enums are
 * numbered from 1, so a default zero value matches no member.
 */
namespace Evribex.Server.Services.Files;

public enum ExternalStorageProviderKind
{
    Synology = 1,
    TrueNas = 2,
    Unraid = 3,
    Qnap = 4,
    Nextcloud = 5,
    OwnCloud = 6,
    OneDriveGraph = 7,
    S3 = 8,
    HetznerStorageBox = 9,
    WebDav = 10,
    LocalNas = 11,
}

public enum ExternalStorageTransport
{
    FileSystem = 1,
    WebDav = 2,
    S3 = 3,
    MicrosoftGraph = 4,
}
