/*
 * Exposes well-known system folders as UnixPaths by asking Environment.GetFolderPath and
 * converting the result with UnixPath.FromLocal, so on Windows each one comes back under
 * /mnt/<drive letter>. Every getter queries the environment again on each access rather than
 * caching. CurDir converts in both directions, reading and setting the process's current
 * directory.
 */
using System;
using static System.Environment;
namespace Seltezo.VirtualFilesystem
{
    public class Special
    {
        /// <summary>
        /// On Windows the setter converts through ToLocal, which yields an empty string for any
        /// path not under /mnt, and Environment.CurrentDirectory does not accept an empty string.
        /// </summary>
        public static UnixPath CurDir { get => UnixPath.FromLocal(Environment.CurrentDirectory); set => Environment.CurrentDirectory = value.ToLocal(); }
		/// <summary>
		/// A single shared instance with no parts, whose Path reads "/". Its Name setter has no
		/// part to change, so it cannot be renamed.
		/// </summary>
		public static UnixPath Root { get; } = new UnixPath();
        /// <summary>
        /// Example on Windows: a profile folder "C:\Users\x" becomes /mnt/c/Users/x.
        /// </summary>
        public static UnixPath Home {  get => UnixPath.FromSpecialDirectory(SpecialFolder.UserProfile); }
        public static UnixPath Videos { get => UnixPath.FromSpecialDirectory(SpecialFolder.MyVideos); }
        public static UnixPath Pictures { get => UnixPath.FromSpecialDirectory(SpecialFolder.MyPictures); }
        public static UnixPath Documents { get => UnixPath.FromSpecialDirectory(SpecialFolder.MyDocuments); }
        public static UnixPath LocalAppData { get => UnixPath.FromSpecialDirectory(SpecialFolder.LocalApplicationData); }
        public static UnixPath RoamingAppData { get => UnixPath.FromSpecialDirectory(SpecialFolder.ApplicationData); }
        public static UnixPath Music { get => UnixPath.FromSpecialDirectory(SpecialFolder.MyMusic); }
        public static UnixPath DesktopFolder { get => UnixPath.FromSpecialDirectory(SpecialFolder.DesktopDirectory); }
        public static UnixPath PublicVideos { get => UnixPath.FromSpecialDirectory(SpecialFolder.CommonVideos); }
        public static UnixPath PublicPictures { get => UnixPath.FromSpecialDirectory(SpecialFolder.CommonPictures); }
        public static UnixPath PublicDocuments { get => UnixPath.FromSpecialDirectory(SpecialFolder.CommonDocuments); }
        public static UnixPath PublicAppData { get => UnixPath.FromSpecialDirectory(SpecialFolder.CommonApplicationData); }
        public static UnixPath PublicStart { get => UnixPath.FromSpecialDirectory(SpecialFolder.CommonStartMenu); }
        public static UnixPath PublicTemplates { get => UnixPath.FromSpecialDirectory(SpecialFolder.CommonTemplates); }
        public static UnixPath Start { get => UnixPath.FromSpecialDirectory(SpecialFolder.StartMenu); }
        public static UnixPath Templates { get => UnixPath.FromSpecialDirectory(SpecialFolder.Templates); }
        public static UnixPath ProgramFiles { get => UnixPath.FromSpecialDirectory(SpecialFolder.ProgramFiles); }
        public static UnixPath ProgramFilesX86 { get => UnixPath.FromSpecialDirectory(SpecialFolder.ProgramFilesX86); }
        public static UnixPath Programs { get => UnixPath.FromSpecialDirectory(SpecialFolder.Programs); }
        public static UnixPath CommonProgramFiles { get => UnixPath.FromSpecialDirectory(SpecialFolder.CommonProgramFiles); }
        public static UnixPath CommonProgramFilesX86 { get => UnixPath.FromSpecialDirectory(SpecialFolder.CommonProgramFilesX86); }
        public static UnixPath CommonPrograms { get => UnixPath.FromSpecialDirectory(SpecialFolder.CommonPrograms); }
        public static UnixPath PublicDesktopFolder { get => UnixPath.FromSpecialDirectory(SpecialFolder.CommonDesktopDirectory); }
    }
}
