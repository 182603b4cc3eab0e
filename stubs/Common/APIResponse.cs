// Stand-in for the shared common library: the answer of a call into the desktop program.
namespace ObdeNix.Common.Base
{
    public class APIResponse
    {
        public bool success;
        public string message;

        public APIResponse(bool success, string message)
        {
            this.success = success;
            this.message = message;
        }
    }
}
