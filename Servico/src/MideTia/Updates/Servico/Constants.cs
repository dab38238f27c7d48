namespace MideTia.Updates.Servico;

/// <summary>The names the service and its clients meet by.</summary>
internal static class Constants
{
    public const string PipeName = "MideTia.Atualizacoes";
    public const string ServiceName = "MideTiaAtualizacoes";
}
