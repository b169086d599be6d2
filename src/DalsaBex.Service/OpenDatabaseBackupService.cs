/*
 * Produces a compressed database backup for the configured engine. GerarAsync normalizes the
 * engine type and picks one per-engine generator, which writes a raw dump into a fresh temporary
 * folder for this call. That single file is then zipped into the backup folder under a .tmp name
 * and moved to its final name. Unsupported engines return null and produce nothing. External dump
 * tools are located by ResolverExecutavel and run with the password in an environment variable
 * rather than on the command line. SQLite is copied in-process, and each generator ends with
 * Validar, so a missing or empty dump throws instead of being archived.
 */
using System.Data.Common;
using System.Diagnostics;
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DalsaBex.Service;

public sealed class OpenDatabaseBackupService
{
  private readonly ILogger<OpenDatabaseBackupService> _logger;
  private readonly OpenConfigService _configService;
  public OpenDatabaseBackupService(ILogger<OpenDatabaseBackupService> logger,OpenConfigService configService){_logger=logger;_configService=configService;}
  /// <summary>
  /// Trims and uppercases before comparing, so " sqlite " is accepted.
  /// </summary>
  public static bool Suporta(string tipo)=>tipo.Trim().ToUpperInvariant() is "MYSQL" or "MARIADB" or "POSTGRESQL" or "SQLSERVER" or "FIREBIRD" or "SQLITE";
  public async Task<string?> GerarAsync(OpenConfig cfg,CancellationToken ct)
  {
    string tipo=cfg.TipoBanco.Trim().ToUpperInvariant();
    // Returns null instead of throwing, so the caller sees that no backup was produced here.
    if(!Suporta(tipo)){_logger.LogInformation("Banco {Tipo} configurado em modo monitoramento. O ERP deve gerar o backup compactado.",tipo);return null;}
    Directory.CreateDirectory(cfg.PastaBackup);
    // A unique folder per call keeps overlapping runs apart; the finally block deletes it even
    // when a generator throws, and any delete error is ignored.
    string temp=Path.Combine(Path.GetTempPath(),"DalsaBexOpen",Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(temp);
    // Local time to the second, so two runs within the same second get the same zip name, and the
    // later one replaces the earlier one through the overwriting move.
    string baseNome=$"DB_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}";
    try
    {
      string backupBruto=tipo switch
      {
        "MYSQL" or "MARIADB" => await GerarMySqlMariaDbAsync(cfg,temp,ct),
        "POSTGRESQL" => await GerarPostgreSqlAsync(cfg,temp,ct),
        "SQLSERVER" => await GerarSqlServerAsync(cfg,temp,ct),
        "FIREBIRD" => await GerarFirebirdAsync(cfg,temp,ct),
        "SQLITE" => await GerarSqliteAsync(cfg,temp,ct),
        _ => throw new NotSupportedException(tipo)
      };
      string final=Path.Combine(cfg.PastaBackup,baseNome+".zip");
      // The archive is built under a .tmp name so an interrupted zip never carries the final .zip
      // name. A leftover .tmp is removed first because ZipArchiveMode.Create will not open an
      // existing file.
      string tmp=final+".tmp";
      if(File.Exists(tmp))File.Delete(tmp);
      // The entry holds just the raw dump under its own file name, for example "erp.sql".
      using(var zip=ZipFile.Open(tmp,ZipArchiveMode.Create)) zip.CreateEntryFromFile(backupBruto,Path.GetFileName(backupBruto),CompressionLevel.Optimal);
      File.Move(tmp,final,true);
      _logger.LogInformation("Backup automático OPEN concluído. Banco={Tipo}; Arquivo={Arquivo}",tipo,final);
      return final;
    }
    finally{try{Directory.Delete(temp,true);}catch{}}
  }
  private async Task<string> GerarMySqlMariaDbAsync(OpenConfig cfg,string temp,CancellationToken ct)
  {
    // For MARIADB the mariadb-dump name is tried first and the MariaDB install folders are
    // searched; otherwise mysqldump comes first.
    string exe=ResolverExecutavel(cfg.ExecutavelBackup,cfg.TipoBanco.ToUpperInvariant()=="MARIADB"?new[]{"mariadb-dump.exe","mysqldump.exe"}:new[]{"mysqldump.exe","mariadb-dump.exe"},cfg.TipoBanco.ToUpperInvariant()=="MARIADB"?new[]{@"C:\Program Files\MariaDB*\bin"}:new[]{@"C:\Program Files\MySQL\MySQL Server*\bin"});
    string saida=Path.Combine(temp,San(cfg.Banco)+".sql");
    var psi=Base(exe);
    psi.Environment["MYSQL_PWD"]=_configService.DesprotegerSenha(cfg);
    psi.ArgumentList.Add("--host="+cfg.Servidor);
    // Math.Max turns a zero or negative port into 1, here and in the other generators.
    psi.ArgumentList.Add("--port="+Math.Max(1,cfg.Porta));
    psi.ArgumentList.Add("--user="+cfg.Usuario);
    // --single-transaction takes a consistent InnoDB snapshot without locking tables, and
    // --hex-blob writes binary columns as hex.
    psi.ArgumentList.Add("--single-transaction"); psi.ArgumentList.Add("--quick"); psi.ArgumentList.Add("--routines"); psi.ArgumentList.Add("--events"); psi.ArgumentList.Add("--triggers"); psi.ArgumentList.Add("--hex-blob");
    psi.ArgumentList.Add(cfg.Banco);
    // mysqldump writes the dump to stdout, hence the variant that copies stdout into the file.
    await ExecutarRedirecionandoSaidaAsync(psi,saida,ct);
    return Validar(saida);
  }
  private async Task<string> GerarPostgreSqlAsync(OpenConfig cfg,string temp,CancellationToken ct)
  {
    string exe=ResolverExecutavel(cfg.ExecutavelBackup,new[]{"pg_dump.exe"},new[]{@"C:\Program Files\PostgreSQL\*\bin"});
    string saida=Path.Combine(temp,San(cfg.Banco)+".backup");
    var psi=Base(exe);
    psi.Environment["PGPASSWORD"]=_configService.DesprotegerSenha(cfg);
    // With the custom format and --file, pg_dump writes the output file itself, so plain
    // ExecutarAsync is enough.
    psi.ArgumentList.Add("--host="+cfg.Servidor);psi.ArgumentList.Add("--port="+Math.Max(1,cfg.Porta));psi.ArgumentList.Add("--username="+cfg.Usuario);psi.ArgumentList.Add("--format=custom");psi.ArgumentList.Add("--file="+saida);psi.ArgumentList.Add(cfg.Banco);
    await ExecutarAsync(psi,ct);return Validar(saida);
  }
  private async Task<string> GerarSqlServerAsync(OpenConfig cfg,string temp,CancellationToken ct)
  {
    string exe=ResolverExecutavel(cfg.ExecutavelBackup,new[]{"sqlcmd.exe"},new[]{@"C:\Program Files\Microsoft SQL Server\Client SDK\ODBC\*\Tools\Binn",@"C:\Program Files\Microsoft SQL Server\*\Tools\Binn"});
    string bak=Path.Combine(temp,San(cfg.Banco)+".bak");
    // The port is appended with a comma only when it is positive and the server has no comma yet.
    // For example, "db01" with 1433 becomes "db01,1433", while "db01,1500" stays as it is.
    string server=cfg.Porta>0&&!cfg.Servidor.Contains(',')?$"{cfg.Servidor},{cfg.Porta}":cfg.Servidor;
    // Doubling ] keeps the name valid inside [...], and doubling ' keeps the path valid inside
    // N'...'.
    string nome=cfg.Banco.Replace("]","]]",StringComparison.Ordinal);
    string arquivo=bak.Replace("'","''",StringComparison.Ordinal);
    // COPY_ONLY leaves the server's backup sequence unchanged, INIT overwrites any existing media,
    // and CHECKSUM verifies pages while writing.
    string sql=$"BACKUP DATABASE [{nome}] TO DISK = N'{arquivo}' WITH COPY_ONLY, INIT, CHECKSUM";
    var psi=Base(exe);
    psi.Environment["SQLCMDPASSWORD"]=_configService.DesprotegerSenha(cfg);
    // -b makes sqlcmd exit with a nonzero code on an SQL error, which ExecutarAsync turns into an
    // exception.
    psi.ArgumentList.Add("-S");psi.ArgumentList.Add(server);psi.ArgumentList.Add("-d");psi.ArgumentList.Add("master");psi.ArgumentList.Add("-U");psi.ArgumentList.Add(cfg.Usuario);psi.ArgumentList.Add("-Q");psi.ArgumentList.Add(sql);psi.ArgumentList.Add("-b");
    await ExecutarAsync(psi,ct);return Validar(bak);
  }
  private async Task<string> GerarFirebirdAsync(OpenConfig cfg,string temp,CancellationToken ct)
  {
    string exe=ResolverExecutavel(cfg.ExecutavelBackup,new[]{"gbak.exe"},new[]{@"C:\Program Files\Firebird\Firebird_*"});
    string fbk=Path.Combine(temp,San(Path.GetFileNameWithoutExtension(cfg.Banco))+".fbk");
    // An empty server or localhost uses the database path directly; otherwise the result is
    // "host/port:path", for example "srv/3050:C:\dados\erp.fdb".
    string db=string.IsNullOrWhiteSpace(cfg.Servidor)||cfg.Servidor.Equals("localhost",StringComparison.OrdinalIgnoreCase)?cfg.Banco:cfg.Servidor+"/"+Math.Max(1,cfg.Porta)+":"+cfg.Banco;
    var psi=Base(exe);
    psi.Environment["ISC_USER"]=cfg.Usuario;psi.Environment["ISC_PASSWORD"]=_configService.DesprotegerSenha(cfg);
    // -b requests a backup and -g skips garbage collection during it.
    psi.ArgumentList.Add("-b");psi.ArgumentList.Add("-g");psi.ArgumentList.Add(db);psi.ArgumentList.Add(fbk);
    await ExecutarAsync(psi,ct);return Validar(fbk);
  }
  private static async Task<string> GerarSqliteAsync(OpenConfig cfg,string temp,CancellationToken ct)
  {
    if(!File.Exists(cfg.ArquivoBanco))throw new FileNotFoundException("Arquivo SQLite não encontrado.",cfg.ArquivoBanco);
    string destino=Path.Combine(temp,Path.GetFileName(cfg.ArquivoBanco));
    await using var origem=new SqliteConnection($"Data Source={cfg.ArquivoBanco};Mode=ReadOnly");
    await using var copia=new SqliteConnection($"Data Source={destino};Pooling=False"); // sem pool: a cópia temporária fica fechada e a pasta pode ser apagada
    await origem.OpenAsync(ct);await copia.OpenAsync(ct);
    // Copies the open read-only database page by page into the new file through the SQLite online
    // backup API.
    origem.BackupDatabase(copia);
    return Validar(destino);
  }
  /// <summary>
  /// Both output streams are redirected, so every caller must drain them or the tool can block on a
  /// full pipe.
  /// </summary>
  private static ProcessStartInfo Base(string exe)=>new(){FileName=exe,UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,CreateNoWindow=true};
  private static async Task ExecutarAsync(ProcessStartInfo psi,CancellationToken ct)
  {
    using var p=new Process{StartInfo=psi};
    p.Start();
    using var parar=ct.Register(()=>{try{p.Kill(true);}catch{}}); // cancelado (parada do serviço): a ferramenta não segue rodando
    // Both streams are read concurrently before waiting for exit, so neither pipe can fill and
    // stall the tool.
    var outTask=p.StandardOutput.ReadToEndAsync(ct);
    var errTask=p.StandardError.ReadToEndAsync(ct);
    await p.WaitForExitAsync(ct);
    string stdout=await outTask;string err=await errTask;
    // A nonzero exit throws with stderr followed by stdout in the message.
    if(p.ExitCode!=0)throw new InvalidOperationException($"{Path.GetFileName(psi.FileName)} retornou código {p.ExitCode}: {err} {stdout}".Trim());
  }
  private static async Task ExecutarRedirecionandoSaidaAsync(ProcessStartInfo psi,string arquivo,CancellationToken ct)
  {
    using var p=new Process{StartInfo=psi};p.Start();
    using var parar=ct.Register(()=>{try{p.Kill(true);}catch{}});
    // stderr is drained in parallel while stdout is copied to the file.
    var err=p.StandardError.ReadToEndAsync(ct);
    await using(var fs=new FileStream(arquivo,FileMode.Create,FileAccess.Write,FileShare.None))
      await p.StandardOutput.BaseStream.CopyToAsync(fs,ct);
    await p.WaitForExitAsync(ct);string e=await err;
    if(p.ExitCode!=0)throw new InvalidOperationException($"{Path.GetFileName(psi.FileName)} retornou código {p.ExitCode}: {e}".Trim());
  }
  private static string ResolverExecutavel(string? configurado,string[] nomes,string[] pastasCuringa)
  {
    // A configured path is used only if it exists; otherwise the search silently falls back to
    // PATH and then the install folders.
    if(!string.IsNullOrWhiteSpace(configurado)&&File.Exists(configurado))return configurado;
    foreach(var nome in nomes){var no=EncontrarNoPath(nome);if(no!=null)return no;}
    foreach(var pasta in pastasCuringa){
      // Only text before the first '*' is used. "C:\Program Files\PostgreSQL\*\bin" gives dir
      // "C:\Program Files" and pattern "PostgreSQL*", and the "\bin" after the star is ignored.
      var basePath=pasta.Substring(0,pasta.IndexOf('*')).TrimEnd('\\');
      var dir=Path.GetDirectoryName(basePath);
      var padrao=Path.GetFileName(basePath);
      if(string.IsNullOrWhiteSpace(dir)||!Directory.Exists(dir))continue;
      // Descending string order tries, for example, "MySQL Server 8.0" before "MySQL Server 5.7".
      foreach(var subdir in Directory.GetDirectories(dir,padrao+"*",SearchOption.TopDirectoryOnly).OrderByDescending(x=>x))
      {
        foreach(var nome in nomes)
        {
          // A raiz da instalação não é o executável; o caminho técnico é subpasta/bin/arquivo.exe.
          var candidato=Directory.Exists(Path.Combine(subdir,"bin"))?Path.Combine(subdir,"bin",nome):Path.Combine(subdir,nome);
          if(File.Exists(candidato))return candidato;
          candidato=Path.Combine(subdir,"Tools","Binn",nome);
          if(File.Exists(candidato))return candidato;
          try
          {
            // This recursive search is the last resort per folder; errors such as denied access
            // are swallowed and the search continues.
            var local=Directory.EnumerateFiles(subdir,nome,SearchOption.AllDirectories).OrderByDescending(x=>x).FirstOrDefault();
            if(!string.IsNullOrWhiteSpace(local))return local;
          }
          catch{}
        }
      }
    }
    throw new FileNotFoundException("Ferramenta oficial de backup não localizada. Selecione o executável da ferramenta no cadastro Open.");
  }
  private static string? EncontrarNoPath(string nome)
  {
    foreach(var p in (Environment.GetEnvironmentVariable("PATH")??"").Split(Path.PathSeparator,StringSplitOptions.RemoveEmptyEntries))
    {
      // PATH entries that cannot be combined into a path are skipped.
      try{var f=Path.Combine(p.Trim(),nome);if(File.Exists(f))return f;}catch{}
    }
    return null;
  }
  /// <summary>
  /// A zero-length file counts as a failed backup, the same as a missing one.
  /// </summary>
  private static string Validar(string arquivo){if(!File.Exists(arquivo)||new FileInfo(arquivo).Length==0)throw new InvalidOperationException("A ferramenta de backup não gerou um arquivo válido.");return arquivo;}
  /// <summary>
  /// Each invalid file-name character becomes '_', and a blank result falls back to "database".
  /// </summary>
  private static string San(string nome){foreach(var c in Path.GetInvalidFileNameChars())nome=nome.Replace(c,'_');return string.IsNullOrWhiteSpace(nome)?"database":nome;}
}
