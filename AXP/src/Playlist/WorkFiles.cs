namespace EVRARO;

/// <summary>AX 가 쓰는 도중의 파일 — 영상 이름을 달고 있어도 목록에 영상으로 내놓지 않는다</summary>
public static class WorkFiles
{
    public static bool IsWorkFile(string fileName) => PlayListFiles.IsMovingCopy(fileName);
}
