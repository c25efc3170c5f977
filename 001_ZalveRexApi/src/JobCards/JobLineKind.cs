/*
 * Declares the two job line kinds; Part is zero, the enum's default value.
 */
namespace ZalveRex.Api.JobCards;

public enum JobLineKind
{
    Part = 0,
    Labour = 1,
}
