/*
 * Builds the application and sets a new MainPage as its root page.
 */
namespace FlowController
{
    public partial class App : Application
    {
        public App()
        {
            MainPage = new MainPage();
        }
    }
}
