/*
 * Two immutable records with value equality, holding item counts and a text field.
 */
namespace ZalveRex.Api.Catalog;
public sealed record SampleDataResponse(int Products, int Hidden, string BusinessType);
public sealed record SampleDataChangeResponse(int Added, int Deleted, int Hidden, string Message);
