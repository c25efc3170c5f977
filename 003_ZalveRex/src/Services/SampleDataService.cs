/*
 * Records reporting sample-data counts and the result of adding or deleting sample data.
 */
namespace ZalveRex.Services;

public sealed record SampleDataDto(int Products, int Hidden, string BusinessType);

public sealed record SampleDataChangeDto(int Added, int Deleted, int Hidden, string Message);
