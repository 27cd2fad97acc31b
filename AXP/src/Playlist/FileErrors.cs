namespace EVRARO;

/// <summary>파일 일의 실패를 사람이 읽을 말로</summary>
public static class FileErrors
{
    public static string Describe(Exception error) => error switch
    {
        UnauthorizedAccessException => "권한이 없거나 읽기 전용입니다",
        FileNotFoundException or DirectoryNotFoundException => "찾을 수 없습니다",
        PathTooLongException => "경로가 너무 깁니다",
        IOException { HResult: unchecked((int)0x80070020) or unchecked((int)0x80070021) } => "다른 프로그램이 쓰고 있습니다",
        IOException { HResult: unchecked((int)0x80070070) or unchecked((int)0x80070027) } => "디스크 공간이 모자랍니다",
        IOException { HResult: unchecked((int)0x80070050) or unchecked((int)0x800700B7) } => "같은 이름이 이미 있습니다",
        _ => error.Message,
    };
}
