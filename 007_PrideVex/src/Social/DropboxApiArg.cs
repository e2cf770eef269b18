namespace PrideVex.Social
{
    // Bodies of the "Dropbox-API-Arg" header and of the check call; the field names are the
    // service's JSON keys, the values are given by position.
    public class UploadSessionCursor<T1, T2>
    {
        public T1 session_id;
        public T2 offset;
        public UploadSessionCursor(T1 session_id, T2 offset) { this.session_id = session_id; this.offset = offset; }
    }

    public class CommitInfo<T1, T2, T3, T4, T5>
    {
        public T1 path;
        public T2 mode;
        public T3 autorename;
        public T4 mute;
        public T5 strict_conflict;
        public CommitInfo(T1 path, T2 mode, T3 autorename, T4 mute, T5 strict_conflict)
        {
            this.path = path; this.mode = mode; this.autorename = autorename; this.mute = mute; this.strict_conflict = strict_conflict;
        }
    }

    public class DropboxApiArg<T>
    {
        public T cursor;
        public DropboxApiArg(T cursor) { this.cursor = cursor; }
    }

    public class DropboxApiArg<T1, T2>
    {
        public T1 cursor;
        public T2 commit;
        public DropboxApiArg(T1 cursor, T2 commit) { this.cursor = cursor; this.commit = commit; }
    }

    public class CheckUserArg<T>
    {
        public T query;
        public CheckUserArg(T query) { this.query = query; }
    }
}
