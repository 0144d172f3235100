namespace DeepL.Utilities
{
    /// <summary>
    /// Compares strings so that runs of digits sort by their numeric value ("2.10" after "2.9").
    /// </summary>
    public interface IAlphaNumericComparer
    {
        int Compare(string x, string y);
    }
}
