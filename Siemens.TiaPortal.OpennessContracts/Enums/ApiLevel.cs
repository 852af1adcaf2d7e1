namespace Siemens.TiaPortal.OpennessContracts.Enums
{
    /// <summary>
    ///     Which API level will the executable be targeting? Values are in ascending release order.
    /// </summary>
    public enum ApiLevel
    {
        None = 0,
        V15_1 = 1,
        V16 = 2,
        V17 = 3,
        V18 = 4,
        V19 = 5
    }
}
