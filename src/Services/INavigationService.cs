namespace DALNEMEX.Services
{
    public interface INavigationService
    {
        /// <summary>Shows the main window in place of the sign-in window.</summary>
        void ShowMainWindow();
    }
}
