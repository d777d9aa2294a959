namespace Telreria.RESTData
{
    /// <summary>
    /// The reply of a central host call that succeeds or fails with a message.
    /// </summary>
    public class SimpleReturn
    {
        public bool Success { get; set; } = false;
        public string Message { get; set; } = "";
    }
}
