namespace LorreMex
{
    /// <summary>로그 한 줄의 수준. 화면에서 줄의 색을 정한다.</summary>
    public enum LogLevel { Info, Notice, Success, Warning, Error }
}
