/*
 * Carries the database path into the user setup and reports back whether a user was saved.
 */
namespace BrinoLin.Core.ViewModels
{
    public class InitialUserSetupRequest
    {
        public InitialUserSetupRequest(string databasePath) => DatabasePath = databasePath;
        public string DatabasePath { get; }
        public bool UserCreated { get; set; } = false;
    }
}
