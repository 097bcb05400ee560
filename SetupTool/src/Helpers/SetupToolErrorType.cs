/*
 * Error kinds the tool reports: unknown, softphone not enabled, and two FWU failures
 * (verification, missing signature file).
 */
namespace SetupTool.Helpers
{
    public enum SetupToolErrorType
    {
        ERROR_UNKNOWN,
        ERROR_SOFTPHONE_NOT_ENABLED,
        ERROR_FWU_VERIFICATION_FAIL,
        ERROR_FWU_MISSING_SIGNATURE_FILE
    }
}
