namespace GARRODEX
{
    /// <summary>
    /// Код и текст последней ошибки.
    /// </summary>
    public class LastError
    {
        public int Code { get; set; }
        public string Error { get; set; }

        public LastError(int code, string error)
        {
            Code = code;
            Error = error;
        }
    }
}
