/*
 * Carries a host's answer: either a success flag with a message, or data, which the data
 * constructor always marks as successful.
 */
namespace ObdeNix.Common.Base
{
    public class APIResponse
    {
        public bool success;
        public string message;
        public object data;

        public APIResponse(bool success, string message)
        {
            this.success = success;
            this.message = message;
        }

        public APIResponse(object data)
        {
            this.success = true;
            this.data = data;
        }
    }
}
