namespace LorreMex
{
    /// <summary>
    /// Esc 키나 창 닫기를 눌렀을 때: 트레이로 숨기거나 프로그램을 끝낸다.
    /// </summary>
    public enum EscAction { HideToTray, Exit }
}
