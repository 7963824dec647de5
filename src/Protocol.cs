using System.Collections.Generic;

namespace BackupBox.Common {
    // Wire contract shared by the server and the client agent.
    //
    // Auth model: the device registers once and receives an agent_id and
    // token. Later requests carry them in the X-Agent-Id and X-Agent-Token
    // headers rather than in URLs or query strings.
    //
    // Uploads to /api/upload use the XPOST verb.
    public static class Protocol {
        /// <summary>
        /// Paths, the upload verb and header names are shared so server and client send and expect
        /// the same literal values.
        /// </summary>
        public const string PathRegister  = "/api/register";
        public const string PathUpload    = "/api/upload";
        public const string PathUploadStatus = "/api/upload-status";
        public const string PathPing      = "/api/ping";
        public const string PathHello     = "/api/hello";
        public const string UploadMethod  = "XPOST";

        public const string HAgentId      = "X-Agent-Id";
        public const string HAgentToken   = "X-Agent-Token";
        public const string HAlias        = "X-Alias";
        public const string HFilename     = "X-Filename";
        public const string HSize         = "X-Size";
        public const string HSha256       = "X-Sha256";
        public const string HChunkIdx     = "X-Chunk-Idx";
        public const string HChunkTotal   = "X-Chunk-Total";
        public const string HUploadId     = "X-Upload-Id";

        // Files at or below this size are sent as a single body; above it the
        // client splits into ChunkSize pieces. Both sides must agree on both
        // numbers or reassembly silently corrupts the archive.
        public const long ChunkThreshold = 20L * 1024 * 1024;   // 20 MiB
        public const int ChunkSize = 8 * 1024 * 1024;           // 8 MiB

        /// <summary>
        /// Any size up to and including 20 MiB, zero or negative too, gives 1. Above that it is
        /// ceiling division by 8 MiB: 21 MiB gives (21 + 7) / 8 = 3 chunks of 8, 8 and 5 MiB. Since
        /// the threshold is above ChunkSize, a split file always has at least 3 chunks.
        /// </summary>
        public static int ChunkCount(long size) {
            if (size <= ChunkThreshold) return 1;
            return (int)((size + ChunkSize - 1) / ChunkSize);
        }
    }

    /// <summary>
    /// Property names are the JSON keys, hence the snake case. Renaming one changes the wire format
    /// for both apps.
    /// </summary>
    public class RegisterRequest {
        public string device_name { get; set; }
        public string agent_version { get; set; }
        public string hostname { get; set; }          // informational only
    }
    public class RegisterResponse {
        public bool ok { get; set; }
        public string agent_id { get; set; }          // present only if accepted
        public string token { get; set; }             // present only if accepted
        public string error { get; set; }             // set when not ok
        public bool register_closed { get; set; }     // registration is not open on the server
    }
    public class SimpleResponse {
        public bool ok { get; set; }
        public string error { get; set; }
    }
    public class HelloResponse {
        public bool ok { get; set; }
        public string server_version { get; set; }
        public string server_name { get; set; }
        public long unix_time { get; set; }           // server epoch seconds
    }
    public class UploadStatusResponse {
        public bool ok { get; set; }
        public string error { get; set; }
        public List<int> have { get; set; }           // chunk indices already on server
        public int done { get; set; }
    }

    public class PingTaskInfo {
        public string alias { get; set; }
        public string path { get; set; }
        public int interval_hours { get; set; }       // 0 = manual only
        public int keep_days { get; set; }            // 0 = forever
        public string last_ok_at { get; set; }        // "yyyy-MM-dd HH:mm" local; empty = never
        public string last_err { get; set; }          // empty when clean
    }
    public class PingRequest {
        public string device_name { get; set; }
        public string agent_version { get; set; }
        public List<PingTaskInfo> tasks { get; set; }
    }
}
