/*
 * Creates DriveInfo objects behind IDriveManager; the path goes directly to the DriveInfo
 * constructor, which throws on invalid drive names.
 */
namespace Brimerel.Agent.Service.Logic
{
    using System.Diagnostics.CodeAnalysis;
    using System.IO;

    using Brimerel.Agent.Service.Contracts;

    [ExcludeFromCodeCoverage]
    public class DriveManager : IDriveManager
    {
        public DriveInfo GetDriveInfo(string path)
        {
            return new DriveInfo(path);
        }
    }
}
