/*
 * Plain data carried over IPC: FTSIPCFile describes an upload to queue or retitle, and
 * FTSIPCAddFile returns the result code and parameter for an add request.
 */
using FBUtils;

namespace FTSUploadAgent
{
    public class FTSIPCFile
    {
        public string UserName { get; set; }
        public string UserPassword { get; set; }

        public string FilePath { get; set; }
        public string FileTitle { get; set; }
        public string NodePath { get; set; }

        public string FTSWebServiceURL { get; set; }

        public bool DeleteOnComplete { get; set; }
        public bool DeleteTDFOnComplete { get; set; }

        /// <summary>
        /// AddFile reads Shared, Type, SubType and Guid from this object, so an add request with no
        /// metadata ends in its exception path.
        /// </summary>
        public FTS.FTSClientMetadata Metadata { get; set; }
    }

    public class FTSIPCAddFile
    {
        public FTS.FTSClientErrorCode Result { get; set; }
        public string Param { get; set; }
    }
}
