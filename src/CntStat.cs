namespace GARRODEX
{
    /// <summary>
    /// Статус электронного документа в хранилище.
    /// </summary>
    public enum CntStat
    {
        NotDefined,
        Clean,
        Filled,
        Signed,
        Crypted,
        Compressed
    }
}
