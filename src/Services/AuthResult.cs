/*
 * Holds a refresh outcome: success flag, error message and tokens.
 */
namespace X3FTester.Services
{
    public class AuthResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public StoredTokens Tokens { get; set; }
    }
}
