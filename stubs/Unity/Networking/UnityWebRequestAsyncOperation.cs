// Stand-in for UnityEngine.Networking.UnityWebRequestAsyncOperation: the AsyncOperation a
// coroutine yields on; it is done once the request's response has been read.
namespace UnityEngine.Networking
{
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        private readonly UnityWebRequest request;

        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            this.request = request;
        }

        public override bool isDone => request.isDone;
    }
}
