namespace LorreMex
{
    /// <summary>목록에 등록한 서비스 하나와 그 로그 설정.</summary>
    public sealed class ServiceEntry
    {
        public string ServiceName { get; set; } = "";
        public string DisplayName { get; set; } = "";
        /// <summary>로그 파일 경로, LogIsFolder 이면 로그 폴더. 없으면 "".</summary>
        public string LogPath { get; set; } = "";
        public bool LogIsFolder { get; set; }
        /// <summary>"auto", "utf-8", "cp949".</summary>
        public string? LogEncoding { get; set; } = "auto";
    }
}
