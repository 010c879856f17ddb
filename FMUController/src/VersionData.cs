namespace FMUController
{
    public class VersionData : IVersionData
    {
        /// <summary>
        /// The FMUController assembly's version.
        /// </summary>
        public string GetCurrentVersion()
        {
            return typeof(VersionData).Assembly.GetName().Version.ToString();
        }
    }
}
