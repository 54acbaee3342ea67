namespace vfvoicerecognition
{
    class Program
    {
        /// <summary>
        /// Exit code 0 when RecognitionTemplate returns true, else 1.
        /// </summary>
        static int Main()
        {
            using (RecognitionScheme scheme = new RecognitionScheme())
                return scheme.RecognitionTemplate() ? 0 : 1;
        }
    }
}
