/*
 * Describes one log a view can show: a key, a title, a path label computed on each call, and a
 * factory that builds the ILogSource feeding lines to a callback. ForLocal builds a target for a
 * local service, with the key "local|" plus the service name and a LogTailer as its source.
 */
using System;
using System.Collections.Generic;

namespace LorreMex
{
    /// <summary>창에서 보이는 로그의 주체와 경로.</summary>
    public sealed class LogTarget
    {
        private string _encoding = "auto";

        public string Key { get; init; } = "";
        public string Title { get; init; } = "";
        public Func<string> PathText { get; init; } = () => "";
        public bool IsLocal { get; init; }
        public ServiceEntry? LocalEntry { get; init; }

        /// <summary>로컬 서비스면 서비스 설정의 인코딩을 쓰고, 아니면 이 대상에만 보관한다.</summary>
        public string Encoding
        {
            // Local targets read and write the encoding on the service entry, so it is kept with
            // the service settings. Other targets keep it in _encoding.
            get => LocalEntry?.LogEncoding ?? _encoding;
            set
            {
                if (LocalEntry != null) { LocalEntry.LogEncoding = value; return; }
                _encoding = value;
            }
        }

        public Func<LogTarget, Action<IList<string>, LogLevel>, ILogSource> CreateSource { get; init; } = null!;

        public override string ToString() => Title;

        public static LogTarget ForLocal(ServiceEntry e) => new LogTarget
        {
            Key = "local|" + e.ServiceName,
            Title = string.IsNullOrEmpty(e.DisplayName) ? e.ServiceName : e.DisplayName,
            PathText = () => (e.LogIsFolder ? "폴더: " : "파일: ") + e.LogPath,
            IsLocal = true,
            LocalEntry = e,
            CreateSource = (t, output) => new LogTailer(e, output),
        };
    }
}
