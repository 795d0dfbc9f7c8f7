/*
 * Four severity levels, numbered 0 for Low up to 3 for Fatal.
 */
namespace ZenbeTro.Services;

public enum ErrorSeverity
{
    Low,
    Medium,
    High,
    Fatal,
}
