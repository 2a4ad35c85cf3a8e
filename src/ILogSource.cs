using System;

namespace LorreMex
{
    /// <summary>로그 창에 줄을 보내는 소스(이 PC의 로그 파일 또는 대상 PC의 원격 로그).</summary>
    public interface ILogSource : IDisposable
    {
        /// <summary>따라가는 파일이 바뀌었을 때 (경로)</summary>
        event Action<string>? FileChanged;

        /// <summary>지금 따라가는 파일. 아직 없으면 null.</summary>
        string? CurrentFile { get; }

        void Start();

        /// <summary>경로나 인코딩이 바뀌었을 때 처음부터 다시 찾는다.</summary>
        void Reload();
    }
}
