/// <summary>
/// The program's exit codes; SUCCESS_NO_PROBLEMS_FOUND is 0.
/// </summary>
public enum ExitCode
{
    SUCCESS_NO_PROBLEMS_FOUND = 0,
    SUCCESS_PROBLEMS_FOUND = 1,
    READ_ME_PRINTED = 2,
    COULD_NOT_PRINT_READ_ME = 3,
    CRITICAL_ERROR = 4
}
