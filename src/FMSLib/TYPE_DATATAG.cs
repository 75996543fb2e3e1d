/*
 * Values of FullTag.TypeOfData, stored as the integers 0 to 4 in declaration order.
 */
namespace FMSLib
{
    public enum TYPE_DATATAG
    {
        OnRequest,
        Every60s,
        Every5m,
        Every10m,
        Every60m
    }
}
