namespace ValleMex.UI.Pages
{
    /// <summary>
    /// The main.html container around the content pages. Page script sends these as numbers.
    /// </summary>
    public class Main
    {
        public enum Buttons
        {
            CloseApplication = 0,
            MinimizeApplication = 1
        }

        /// <summary>
        /// One value per tab of main.html (see MVP.Tabs).
        /// </summary>
        public enum Pages
        {
            Home = 0,
            Scanner = 1,
            Overview = 2,
            Settings = 3,
            About = 4,
            Optimize = 5
        }
    }
}
