/*
 * Synchronises electronic fiscal documents (DF-e) for a company's CNPJ against the SEFAZ
 * distribution service and records manifestation events, with all persistence going through
 * DFeRepository and all network calls through DFeSefazClient. ConsultarAsync pages through NSU
 * batches under a cross-machine sync lock. BaixarXmlAsync and ConsultarNsuAsync make single
 * lookups under an hourly per-item quota. Every returned docZip goes through StoreAsync, which
 * writes the database row and, for complete NF-e, an XML file. A cStat 656 reply sets a 62-minute
 * block in the repository, and ValidarBloqueioSefazAsync checks that block before any later SEFAZ
 * call. Manifestations are serialised by one in-process semaphore and skipped when the repository
 * already holds an accepted event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Threading;
using System.IO;
using Microsoft.Extensions.Logging;
namespace DalsaBex.Service.DFe;
public sealed class DFeService
{
    private readonly DFeRepository _repo;
    private readonly DFeSefazClient _sefaz;
    private readonly ILogger<DFeService> _log;
    /// <summary>
    /// Capacity 1, so only one manifestation runs at a time in this service instance, whatever the
    /// key; it is released in ManifestarComConfigAsync's finally block.
    /// </summary>
    private readonly SemaphoreSlim _manifestacaoGate = new(1, 1);
    public DFeService(DFeRepository repo,DFeSefazClient sefaz,ILogger<DFeService> log){_repo=repo;_sefaz=sefaz;_log=log;}

    /// <summary>
    /// A non-null key bypasses the NSU loop and the sync lock entirely and goes to BaixarXmlAsync;
    /// otherwise batches are fetched until SEFAZ reports 137, ultNSU reaches maxNSU, or 500 batches
    /// have run.
    /// </summary>
    public async Task<DFeSefazResult> ConsultarAsync(string cnpj,string uf,string? chave,CancellationToken ct)
    {
        if(chave!=null)return await BaixarXmlAsync(cnpj,uf,chave,ct);
        var cfg=await _repo.GetConfigAsync(cnpj,uf,ct);

        // A null lock means another machine holds the sync for this CNPJ; `await using` releases
        // the lock when the method exits, including by exception.
        await using var syncLock=await _repo.TryAcquireSyncLockAsync(cfg.Cnpj,ct);
        if(syncLock==null)throw new InvalidOperationException("Já existe uma sincronização DF-e desta empresa em andamento em outro computador. Aguarde a conclusão e atualize a listagem.");

        // Two separate blocks exist: the SEFAZ block, checked by every SEFAZ call, and the sync
        // block, checked only here, which also holds the preventive wait set after a finished
        // sync.
        await ValidarBloqueioSefazAsync(cfg.Cnpj,ct);
        var bloqueio=await _repo.GetSyncBlockAsync(cfg.Cnpj,ct);
        if(bloqueio.BloqueadoAte is {} bloqueadoAte && bloqueadoAte>DateTime.Now)
            throw new InvalidOperationException($"Consulta DF-e temporariamente bloqueada até {bloqueadoAte:dd/MM/yyyy HH:mm:ss}. {bloqueio.Motivo}");
        // An expired block is cleared so it does not linger in the repository.
        if(bloqueio.BloqueadoAte!=null)await _repo.ClearSyncBlockAsync(cfg.Cnpj,ct);

        var lastDist=await _repo.GetLastDistNsuAsync(cfg.Cnpj,ct);
        // Only writes a warning log when 55 or more days have passed since the last successful
        // distribution; the sync still proceeds.
        if(lastDist is {} lastDistValue && DateTime.Now-lastDistValue>=TimeSpan.FromDays(55))
            await _repo.LogAsync("DFe.Inatividade.Alerta",null,false,$"CNPJ={cfg.Cnpj}; ultima_distNSU={lastDistValue:yyyy-MM-dd HH:mm:ss}; dias_sem_distNSU={(DateTime.Now-lastDistValue).TotalDays:F0}; atenção: a documentação do serviço alerta para interrupção da distribuição após mais de 60 dias sem consumo.",ct);

        // A resume NSU is stored when a 656 reply carried an ultNSU beyond the one sent. It is
        // applied only if it is ahead of the local ultNSU, and cleared either way.
        string? nsuRetomada=await _repo.GetPendingResumeNsuAsync(cfg.Cnpj,ct);
        if(!string.IsNullOrWhiteSpace(nsuRetomada))
        {
            var nsuLocalAtual=await _repo.GetUltNsuAsync(cfg.Cnpj,ct);
            if(NsuCompare(nsuRetomada,nsuLocalAtual)>0)
            {
                var maximoLocal=await _repo.GetMaxNsuAsync(cfg.Cnpj,ct);
                // maxNSU is never moved backwards: with local max 500 and resume 480, 500 is kept.
                var maximoRetomada=NsuCompare(nsuRetomada,maximoLocal)>0?nsuRetomada:maximoLocal;
                await _repo.SaveNsuAsync(cfg.Cnpj,nsuRetomada,maximoRetomada,ct);
                await _repo.LogAsync("DFe.Consultar.RealinharNSU",null,true,$"CNPJ={cfg.Cnpj}; ultimo_nsu_local={nsuLocalAtual}; ultNSU_SEFAZ_656={nsuRetomada}; retomada={nsuRetomada}",ct);
            }
            await _repo.ClearPendingResumeNsuAsync(cfg.Cnpj,ct);
        }

        var ult=await _repo.GetUltNsuAsync(cfg.Cnpj,ct);
        var max=ult;
        var totalDocumentos=0;
        var lotes=0;
        // These defaults are what gets returned if no batch changes them.
        var ultimoCStat=137;
        var ultimoMotivo="Nenhum documento localizado";

        // At most 500 batches per call, with 150 ms between them, so one call cannot loop without
        // end.
        for(var i=0;i<500;i++)
        {
            ct.ThrowIfCancellationRequested();
            // Kept to detect a batch that fails to advance the NSU, and for the 656 resume
            // comparison.
            var nsuEnviado=ult;

            await _repo.LogAsync("DFe.Consultar.Request",null,true,$"CNPJ={cfg.Cnpj}; UF={cfg.Uf}; ultNSU_enviado={nsuEnviado}; lote={lotes+1}",ct);

            DFeSefazResult lote;
            try
            {
                // ConsultarDistUmaVezAsync persists the batch's documents and NSU before
                // returning, so earlier batches stay saved if a later one fails.
                lote=await ConsultarDistUmaVezAsync(cfg,ult,ct);
            }
            catch(DFeSefazException ex) when(ex.CStat==656)
            {
                // Both blocks are set, so neither this sync path nor the single-lookup paths call
                // SEFAZ again for 62 minutes.
                var blockedUntil=DateTime.Now.AddMinutes(62);
                await _repo.SaveSyncBlockAsync(cfg.Cnpj,blockedUntil,"SEFAZ 656 - "+ex.Motivo,ct);
                await _repo.SaveSefazBlockAsync(cfg.Cnpj,blockedUntil,"SEFAZ 656 - "+ex.Motivo,ct);

                if(!string.IsNullOrWhiteSpace(ex.UltNsu)&&NsuCompare(ex.UltNsu,nsuEnviado)>0)
                {
                    await _repo.SavePendingResumeNsuAsync(cfg.Cnpj,ex.UltNsu,ct);
                }

                await _repo.LogAsync("DFe.Consultar.Bloqueio656",null,false,$"CNPJ={cfg.Cnpj}; ultNSU_enviado={nsuEnviado}; ultNSU_retornado={ex.UltNsu}; maxNSU_retornado={ex.MaxNsu}; bloqueado_ate={blockedUntil:yyyy-MM-dd HH:mm:ss}; {ex.Motivo}",ct);
                // Rethrown with the unblock time in the message; the pending resume NSU saved
                // above is applied on the next run.
                throw new DFeSefazException(656,$"{ex.Motivo} Consulta bloqueada no DalsaBex até {blockedUntil:dd/MM/yyyy HH:mm:ss} para todas as estações.",ex.UltNsu,ex.MaxNsu,ex.RawResponse);
            }

            lotes++;
            totalDocumentos+=lote.Documentos;
            ultimoCStat=lote.CStat;
            ultimoMotivo=lote.Motivo;

            // Empty ultNSU/maxNSU fields in a reply keep the previous values rather than blanking
            // them.
            ult=string.IsNullOrWhiteSpace(lote.UltNsu)?ult:lote.UltNsu;
            max=string.IsNullOrWhiteSpace(lote.MaxNsu)?max:lote.MaxNsu;

            // For example, ult "000000000000980" and max "980" compare equal as numbers, so the
            // loop stops.
            if(lote.CStat==137||NsuCompare(ult,max)>=0)break;

            // Without this guard, a batch with documents but an unchanged ultNSU would resend the
            // same request until the 500 limit.
            if(string.Equals(ult,nsuEnviado,StringComparison.Ordinal))
                throw new System.IO.InvalidDataException($"A SEFAZ retornou documentos sem avançar o ultNSU ({ult}). Sincronização interrompida por segurança.");

            await Task.Delay(150,ct);
        }

        // Reached only when the loop ends without an exception, including when it stops at the
        // 500-batch limit.
        await _repo.MarkDistNsuSuccessAsync(cfg.Cnpj,ct);
        await _repo.LogAsync("DFe.Sincronizacao",null,true,$"CNPJ={cfg.Cnpj}; UF={cfg.Uf}; lotes={lotes}; documentos={totalDocumentos}; ultNSU={ult}; maxNSU={max}",ct);

        // Intervalo mínimo preventivo após sincronização bem-sucedida.
        // A SEFAZ pode bloquear com cStat 656 se houver nova consulta muito rapidamente.
        // Evita nova chamada automática por 62 minutos para todas as estações desta empresa.
        if(ultimoCStat==137||NsuCompare(ult,max)>=0)
        {
            // Only the sync block is set here; single lookups through BaixarXmlAsync and
            // ConsultarNsuAsync stay available.
            var nextAllowed=DateTime.Now.AddMinutes(62);
            await _repo.SaveSyncBlockAsync(cfg.Cnpj,nextAllowed,$"DF-e sincronizado até o NSU {ult}. Nova consulta permitida após {nextAllowed:dd/MM/yyyy HH:mm:ss}.",ct);
            await _repo.LogAsync("DFe.Consultar.Aguardar",null,true,$"CNPJ={cfg.Cnpj}; ultNSU={ult}; maxNSU={max}; proxima_consulta={nextAllowed:yyyy-MM-dd HH:mm:ss}; motivo=intervalo preventivo",ct);
        }

        // Returns totals across all batches, paired with the cStat and reason of the last batch
        // only.
        return new DFeSefazResult(ultimoCStat,ultimoMotivo,ult,max,totalDocumentos,lotes,"",false,"SEFAZ","");
    }

    /// <summary>
    /// The database comes first. SEFAZ is contacted only when no complete XML is stored, the
    /// company is not the issuer, no SEFAZ block is active and the hourly quota allows it.
    /// </summary>
    public async Task<DFeSefazResult> BaixarXmlAsync(string cnpj,string uf,string chave,CancellationToken ct)
    {
        ValidateKey(chave);
        var cfg=await _repo.GetConfigAsync(cnpj,uf,ct);

        var existente=await _repo.GetBestDocumentByKeyAsync(cfg.Cnpj,chave,ct);
        if(existente!=null && existente.XmlCompleto)
        {
            // Rewrites the XML file if the stored path is missing or no longer exists, then
            // records the path actually used.
            var pathLocal=await GarantirXmlLocalAsync(cfg,chave,existente.Xml,existente.CaminhoXml,ct);
            await _repo.UpdateLocalPathByKeyAsync(cfg.Cnpj,chave,pathLocal,ct);
            await _repo.LogAsync("DFe.BaixarXML.Banco",chave,true,$"CNPJ={cfg.Cnpj}; schema={existente.Schema}; caminho={pathLocal}",ct);
            // cStat 138 and source "BANCO" mark a result served from the database without any
            // SEFAZ call.
            return new DFeSefazResult(138,"XML completo recuperado do banco de dados.","","",1,1,existente.Schema,true,"BANCO",pathLocal);
        }

        // The code reads key positions 6–19 as the issuer CNPJ; when that equals the configured
        // CNPJ, the request is refused before any SEFAZ call or quota use.
        var cnpjEmitente=chave.Substring(6,14);
        if(string.Equals(cnpjEmitente,cfg.Cnpj,StringComparison.Ordinal))
        {
            var motivo="A NF-e foi emitida pelo próprio CNPJ. O serviço NFeDistribuicaoDFe não disponibiliza o XML da própria NF-e ao emitente.";
            await _repo.LogAsync("DFe.BaixarXML.Emitente",chave,false,"CNPJ="+cfg.Cnpj+"; "+motivo,ct);
            throw new InvalidOperationException(motivo);
        }

        await ValidarBloqueioSefazAsync(cfg.Cnpj,ct);

        // The quota is reserved before the call, so a failed or blocked SEFAZ request still counts
        // toward the hourly limit for this key.
        var quota=await _repo.ReservePointQueryAsync(cfg.Cnpj,"consChNFe",chave,ct);
        if(!quota.Permitido)
        {
            var liberar=quota.LiberadoEm?.ToString("dd/MM/yyyy HH:mm:ss")??"mais tarde";
            await _repo.LogAsync("DFe.ConsultarChave.Limite",chave,false,$"CNPJ={cfg.Cnpj}; usadas={quota.Usadas}; limite={quota.Limite}; liberar={liberar}",ct);
            throw new InvalidOperationException($"Limite preventivo de {quota.Limite} consultas por chave em uma hora atingido. Nova consulta permitida após {liberar}.");
        }

        try
        {
            var result=await ConsultarChaveUmaVezAsync(cfg,chave,ct);
            var status=result.XmlCompleto?"DFe.BaixarXML.Sefaz":"DFe.BaixarXML.Indisponivel";
            await _repo.LogAsync(status,chave,result.XmlCompleto,$"CNPJ={cfg.Cnpj}; cStat={result.CStat}; schema={result.Schema}; xml_completo={(result.XmlCompleto?"SIM":"NAO")}; consulta={quota.Usadas}/{quota.Limite}",ct);
            return result;
        }
        catch(DFeSefazException ex) when(ex.CStat==656)
        {
            // Only the SEFAZ block is set here, not the sync block, unlike the 656 handling in
            // ConsultarAsync.
            var blockedUntil=DateTime.Now.AddMinutes(62);
            await _repo.SaveSefazBlockAsync(cfg.Cnpj,blockedUntil,"SEFAZ 656 - "+ex.Motivo,ct);
            await _repo.LogAsync("DFe.ConsultarChave.Bloqueio656",chave,false,$"CNPJ={cfg.Cnpj}; bloqueado_ate={blockedUntil:yyyy-MM-dd HH:mm:ss}; {ex.Motivo}",ct);
            throw new DFeSefazException(656,$"{ex.Motivo} Consultas DF-e bloqueadas até {blockedUntil:dd/MM/yyyy HH:mm:ss}.",ex.UltNsu,ex.MaxNsu,ex.RawResponse);
        }
    }

    public async Task<DFeSefazResult> ConsultarNsuAsync(string cnpj,string uf,string nsu,CancellationToken ct)
    {
        // Non-digits are stripped first, so "12.345" becomes "12345", and a null input becomes
        // empty and is rejected by the length check.
        nsu=new string((nsu??"").Where(char.IsDigit).ToArray());
        if(nsu.Length==0||nsu.Length>15)throw new ArgumentException("NSU deve conter de 1 a 15 dígitos.");
        var cfg=await _repo.GetConfigAsync(cnpj,uf,ct);
        await ValidarBloqueioSefazAsync(cfg.Cnpj,ct);

        var quota=await _repo.ReservePointQueryAsync(cfg.Cnpj,"consNSU",nsu,ct);
        if(!quota.Permitido)
            throw new InvalidOperationException($"Limite preventivo de {quota.Limite} consultas por NSU em uma hora atingido. Nova consulta permitida após {quota.LiberadoEm:dd/MM/yyyy HH:mm:ss}.");

        try
        {
            var raw=await _sefaz.ConsultarNsuAsync(cfg,nsu,ct);
            return await ProcessarRespostaPontualAsync(cfg,raw,null,"DFe.ConsultarNSU",ct);
        }
        catch(DFeSefazException ex) when(ex.CStat==656)
        {
            // Sets the SEFAZ block and rethrows the original exception unchanged, without adding
            // the unblock time to its message.
            var blockedUntil=DateTime.Now.AddMinutes(62);
            await _repo.SaveSefazBlockAsync(cfg.Cnpj,blockedUntil,"SEFAZ 656 - "+ex.Motivo,ct);
            throw;
        }
    }

    /// <summary>
    /// Runs one distribution request from NSU `ult`, stores every docZip in it, then saves the
    /// returned ultNSU/maxNSU to the repository. Any cStat other than 137 or 138 is thrown as
    /// DFeSefazException, including 656, which the caller catches.
    /// </summary>
    private async Task<DFeSefazResult> ConsultarDistUmaVezAsync(DFeConfig cfg,string ult,CancellationToken ct)
    {
        var raw=await _sefaz.DistribuirAsync(cfg,ult,null,ct);
        var (root,cstat,motivo,ultF,maxF)=ParseRet(raw);
        if(cstat is not(137 or 138)) throw new DFeSefazException(cstat,motivo,ultF,maxF,raw);

        int c=0;
        var schema="";
        var completo=false;
        var caminho="";

        foreach(var d in root.Descendants().Where(x=>x.Name.LocalName=="docZip"))
        {
            var nsu=(string?)d.Attribute("NSU") ?? "";
            var s=(string?)d.Attribute("schema") ?? "";
            var xml=DFeSefazClient.UnzipDoc(d.Value);
            var stored=await StoreAsync(cfg,nsu,s,xml,ct);
            // The result's schema is that of the last document in the batch, and it reports
            // complete if any document in the batch was a full NF-e.
            c++; schema=s;
            if(stored.XmlCompleto){completo=true;caminho=stored.CaminhoXml??"";}
        }

        // The saved NSU is skipped when the reply omits ultNSU, so the local position does not
        // reset.
        if(!string.IsNullOrWhiteSpace(ultF))
            await _repo.SaveNsuAsync(cfg.Cnpj,ultF,maxF,ct);
        await _repo.LogAsync("DFe.Consultar.Lote",null,true,$"{cstat} - {motivo}; CNPJ={cfg.Cnpj}; UF={cfg.Uf}; ultNSU_enviado={ult}; documentos={c}; ultNSU_retornado={ultF}; maxNSU={maxF}",ct);
        return new DFeSefazResult(cstat,motivo,ultF,maxF,c,1,schema,completo,"SEFAZ",caminho);
    }

    private async Task<DFeSefazResult> ConsultarChaveUmaVezAsync(DFeConfig cfg,string chave,CancellationToken ct)
    {
        // A lookup by key uses an all-zero NSU and passes the key as the extra argument of
        // DistribuirAsync.
        var raw=await _sefaz.DistribuirAsync(cfg,"000000000000000",chave,ct);
        return await ProcessarRespostaPontualAsync(cfg,raw,chave,"DFe.ConsultarChave",ct);
    }

    /// <summary>
    /// Shared by the key and NSU lookups; a null key (the NSU lookup) makes the log entry carry no
    /// key.
    /// </summary>
    private async Task<DFeSefazResult> ProcessarRespostaPontualAsync(DFeConfig cfg,string raw,string? chave,string operacao,CancellationToken ct)
    {
        var (root,cstat,motivo,ultF,maxF)=ParseRet(raw);
        if(cstat is not(137 or 138)) throw new DFeSefazException(cstat,motivo,ultF,maxF,raw);

        var count=0;
        var schema="";
        var completo=false;
        var caminho="";

        foreach(var d in root.Descendants().Where(x=>x.Name.LocalName=="docZip"))
        {
            var nsu=(string?)d.Attribute("NSU") ?? "";
            var s=(string?)d.Attribute("schema") ?? "";
            var xml=DFeSefazClient.UnzipDoc(d.Value);
            var stored=await StoreAsync(cfg,nsu,s,xml,ct);
            count++;
            // Once a complete document is seen, later summary documents no longer overwrite the
            // schema; a later complete one does.
            if(stored.XmlCompleto)
            {
                completo=true;
                schema=s;
                caminho=stored.CaminhoXml??"";
            }
            else if(!completo)
            {
                schema=s;
            }
        }

        var finalMotivo=motivo;
        // When only a summary whose schema starts with "resNFe" came back, the SEFAZ reason is
        // replaced with a message explaining that the full XML was not released.
        if(count>0&&!completo&&schema.StartsWith("resNFe",StringComparison.OrdinalIgnoreCase))
            finalMotivo="NF-e localizada, porém a SEFAZ disponibilizou apenas o resumo. Pode ser necessária a Manifestação do Destinatário para liberar o XML completo.";

        await _repo.LogAsync(operacao,chave,count>0,$"{cstat} - {finalMotivo}; CNPJ={cfg.Cnpj}; documentos={count}; schema={schema}; xml_completo={(completo?"SIM":"NAO")}",ct);
        return new DFeSefazResult(cstat,finalMotivo,ultF,maxF,count,1,schema,completo,"SEFAZ",caminho);
    }

    /// <summary>
    /// Throws while the SEFAZ block time is still in the future; once it has passed, the block is
    /// cleared and the call proceeds.
    /// </summary>
    private async Task ValidarBloqueioSefazAsync(string cnpj,CancellationToken ct)
    {
        var bloqueio=await _repo.GetSefazBlockAsync(cnpj,ct);
        if(bloqueio.BloqueadoAte is {} bloqueadoAte && bloqueadoAte>DateTime.Now)
            throw new InvalidOperationException($"Consultas DF-e bloqueadas até {bloqueadoAte:dd/MM/yyyy HH:mm:ss}. {bloqueio.Motivo}");

        if(bloqueio.BloqueadoAte is not null)
            await _repo.ClearSefazBlockAsync(cnpj,ct);
    }

    /// <summary>
    /// Uses the same "&lt;key&gt;-procNFe.xml" name as StoreAsync, so both paths write to and reuse
    /// the same file.
    /// </summary>
    private async Task<string> GarantirXmlLocalAsync(DFeConfig cfg,string chave,string xml,string? caminhoAtual,CancellationToken ct)
    {
        if(!string.IsNullOrWhiteSpace(caminhoAtual)&&System.IO.File.Exists(caminhoAtual))
            return caminhoAtual;

        Directory.CreateDirectory(cfg.PastaXml);
        var path=System.IO.Path.Combine(cfg.PastaXml,chave+"-procNFe.xml");
        await System.IO.File.WriteAllTextAsync(path,xml,ct);
        return path;
    }

    private static (XElement Ret,int CStat,string Motivo,string Ult,string Max) ParseRet(string raw)
    {
        var x=XDocument.Parse(raw);
        var ns=(XNamespace)"http://www.portalfiscal.inf.br/nfe";
        // The namespaced lookup is tried first; the local-name fallback also accepts replies
        // without the portalfiscal namespace or with a different one.
        var ret=x.Descendants(ns+"retDistDFeInt").FirstOrDefault()
            ?? x.Descendants().FirstOrDefault(e=>e.Name.LocalName=="retDistDFeInt")
            ?? throw new System.IO.InvalidDataException("Resposta de distribuição DF-e inválida.");
        // A missing or non-numeric cStat becomes 0 through I, which callers then treat as a
        // failure because it is neither 137 nor 138.
        return (ret,I(ret,"cStat"),S(ret,"xMotivo"),S(ret,"ultNSU"),S(ret,"maxNSU"));
    }
    /// <summary>
    /// Compares numerically when both values parse as long, so "000000000000123" &lt; "124".
    /// Otherwise both are left-padded to 15 with '0' and compared ordinally; null counts as empty.
    /// </summary>
    private static int NsuCompare(string a,string b){
        if(long.TryParse(a,out var av)&&long.TryParse(b,out var bv))return av.CompareTo(bv);
        return string.Compare((a??"").PadLeft(15,'0'),(b??"").PadLeft(15,'0'),StringComparison.Ordinal);
    }
    public async Task<DFeManifestacaoResult> ManifestarAsync(string cnpj,string uf,string chave,DFeManifestacaoTipo tipo,string justificativa,CancellationToken ct)
    {
        ValidateKey(chave);
        var cfg=await _repo.GetConfigAsync(cnpj,uf,ct);
        return await ManifestarComConfigAsync(cfg,chave,tipo,justificativa,ct);
    }

    /// <summary>
    /// Each entry may hold several keys separated by '|'. They are trimmed and de-duplicated, and
    /// each key is handled on its own, so one failure does not stop the rest.
    /// </summary>
    public async Task<DFeLoteResult> ManifestarLoteAsync(string cnpj,string uf,IEnumerable<string> keys,DFeManifestacaoTipo tipo,string? just,CancellationToken ct)
    {
        var cfg=await _repo.GetConfigAsync(cnpj,uf,ct);
        var lista=keys.SelectMany(x=>x.Split('|',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries)).Distinct().ToList();
        int ok=0,erros=0;var detalhes=new List<string>();
        foreach(var k in lista)
        {
            try
            {
                ValidateKey(k);
                var r=await ManifestarComConfigAsync(cfg,k,tipo,just,ct);
                ok++;detalhes.Add($"{k}:{r.CStat}-{r.Motivo}");
            }
            catch(Exception ex)
            {
                erros++;detalhes.Add(k+":ERRO-"+ex.Message);
                await _repo.LogAsync("DFe.Lote",k,false,ex.Message,ct);
            }
        }

        // The total is the count of distinct keys after splitting, not the number of input
        // entries.
        return new DFeLoteResult(lista.Count,ok,erros,string.Join(" | ",detalhes));
    }

    private async Task<DFeManifestacaoResult> ManifestarComConfigAsync(DFeConfig cfg,string chave,DFeManifestacaoTipo tipo,string justificativa,CancellationToken ct)
    {
        // Tela, fila automática e consulta manual podem tentar a mesma chave ao mesmo tempo.
        // A SEFAZ rejeita eventos concorrentes para a mesma NF-e; por isso apenas uma tentativa
        // acontece por vez, e antes de enviar é feita uma nova leitura do banco para aproveitar o
        // protocolo gravado pela rotina concorrente.
        await _manifestacaoGate.WaitAsync(ct);
        try
        {
            // Any type besides Confirmacao, Ciencia and Desconhecimento maps to event 210240 /
            // "NAO_REALIZADA".
            var (eventoCode,statusLocal)=tipo switch
            {
                DFeManifestacaoTipo.Confirmacao=>(210200,"CONFIRMADA"),
                DFeManifestacaoTipo.Ciencia=>(210210,"CIENCIA"),
                DFeManifestacaoTipo.Desconhecimento=>(210220,"DESCONHECIDA"),
                _=>(210240,"NAO_REALIZADA")
            };

            // Idempotência local: se a mesma operação já foi aceita, nunca envia novo evento.
            var jaAceita=await _repo.GetManifestacaoAceitaAsync(cfg.Cnpj,chave,eventoCode,ct);
            if(jaAceita!=null)
            {
                await _repo.LogAsync("DFe.Manifestacao.JaRegistrada",chave,true,$"CNPJ={cfg.Cnpj}; evento={eventoCode}; protocolo={jaAceita.Protocolo}; consulta local sem reenviar a SEFAZ",ct);
                return new DFeManifestacaoResult(jaAceita.CStat,"Manifestacao ja registrada anteriormente. Nenhum novo evento foi enviado a SEFAZ.",jaAceita.Protocolo,chave,true);
            }

            // Ciência is also skipped when a Confirmação (210200) is already accepted for the key.
            if(tipo==DFeManifestacaoTipo.Ciencia)
            {
                var confirmada=await _repo.GetManifestacaoAceitaAsync(cfg.Cnpj,chave,210200,ct);
                if(confirmada!=null)
                {
                    await _repo.LogAsync("DFe.Manifestacao.CienciaDispensada",chave,true,$"CNPJ={cfg.Cnpj}; confirmacao ja registrada; consulta local",ct);
                    return new DFeManifestacaoResult(confirmada.CStat,"Confirmacao da Operacao ja registrada. Nao e necessario enviar Ciencia novamente.",confirmada.Protocolo,chave,true);
                }
            }

            var raw=await _sefaz.ManifestarAsync(cfg,chave,tipo,justificativa,ct);
            var x=XDocument.Parse(raw);
            var ev=x.Descendants().FirstOrDefault(e=>e.Name.LocalName=="retEvento")
                ?? throw new System.IO.InvalidDataException("Resposta de manifestação inválida.");
            var cstat=I(ev,"cStat");var motivo=S(ev,"xMotivo");var prot=S(ev,"nProt");
            // Only cStat 135 or 136 counts as accepted; anything else is still saved as an event
            // below, then thrown.
            var ok=cstat is(135 or 136);
            // Saved before the acceptance check, so rejected attempts are recorded too, and
            // accepted ones are found by the idempotency lookup on later calls.
            await _repo.SaveEventAsync(cfg.Cnpj,chave,eventoCode,statusLocal,justificativa,cstat,motivo,prot,raw,ok,ct);
            await _repo.LogAsync("DFe."+statusLocal,chave,ok,$"{cstat} - {motivo}; CNPJ={cfg.Cnpj}; UF={cfg.Uf}",ct);
            if(!ok)throw new DFeSefazException(cstat,motivo,null,null,null);
            return new DFeManifestacaoResult(cstat,motivo,prot,chave,true);
        }
        finally
        {
            _manifestacaoGate.Release();
        }
    }
    
    /// <summary>
    /// Extracts index fields from one unzipped document, writes the XML file when it is a full NF-e
    /// with a 44-character key, and upserts by NSU when one is present, otherwise updates by key.
    /// With neither, nothing is persisted but a result is still returned.
    /// </summary>
    private async Task<DFeStoredDocument> StoreAsync(DFeConfig cfg,string nsu,string schema,string xml,CancellationToken ct)
    {
        var doc=XDocument.Parse(xml);
        string? chave=Find(doc,"chNFe");

        // Em alguns retornos, resumo/completo podem não trazer chNFe diretamente.
        // A NF-e completa também guarda a chave no atributo Id do infNFe.
        if(string.IsNullOrWhiteSpace(chave))
        {
            var inf=doc.Descendants().FirstOrDefault(e=>e.Name.LocalName=="infNFe");
            var id=inf?.Attribute("Id")?.Value;
            // An Id of "NFe" followed by 44 digits yields the key with the "NFe" prefix removed.
            if(id?.StartsWith("NFe")==true) chave=id.Substring(3);
        }

        var numero=Find(doc,"nNF");
        var serie=Find(doc,"serie");
        // Find returns the first matching element anywhere in the document, so CNPJ and xNome come
        // from whichever element appears first.
        var ce=Find(doc,"CNPJ");
        var nome=Find(doc,"xNome");

        // Campos ausentes no XML são derivados diretamente dos 44 dígitos da chave.
        if(chave?.Length==44 && chave.All(char.IsDigit))
        {
            if(string.IsNullOrWhiteSpace(serie))
                serie=int.Parse(chave.Substring(22,3),System.Globalization.CultureInfo.InvariantCulture).ToString(System.Globalization.CultureInfo.InvariantCulture);
            if(string.IsNullOrWhiteSpace(numero))
                numero=int.Parse(chave.Substring(25,9),System.Globalization.CultureInfo.InvariantCulture).ToString(System.Globalization.CultureInfo.InvariantCulture);
            if(string.IsNullOrWhiteSpace(ce))
                ce=chave.Substring(6,14);
        }

        var sit=Find(doc,"cSitNFe");
        // dhEmi is preferred and dEmi is the fallback; an unparseable or missing date becomes
        // null, using the current culture.
        DateTime? emi=DateTime.TryParse(Find(doc,"dhEmi")??Find(doc,"dEmi"),out var d)?d:null;
        decimal? valor=decimal.TryParse(Find(doc,"vNF"),System.Globalization.NumberStyles.Any,System.Globalization.CultureInfo.InvariantCulture,out var v)?v:null;
        // A document counts as complete when it contains any element named NFe; summaries do not.
        var completo=doc.Descendants().Any(e=>e.Name.LocalName=="NFe");
        string? path=null;

        if(completo)
        {
            if(chave!=null && chave.Length==44)
            {
                Directory.CreateDirectory(cfg.PastaXml);
                path=Path.Combine(cfg.PastaXml,chave+"-procNFe.xml");
                await File.WriteAllTextAsync(path,xml,ct);
            }
        }
        if(!string.IsNullOrWhiteSpace(nsu)) await _repo.UpsertDocumentAsync(cfg.Cnpj,nsu,schema,xml,chave,numero,serie,ce,nome,emi,valor,sit,path,completo,ct);
        else if(!string.IsNullOrWhiteSpace(chave)) await _repo.UpdatePointDocumentByKeyAsync(cfg.Cnpj,schema,xml,chave,numero,serie,ce,nome,emi,valor,sit,path,completo,ct);
        // An absent key is returned as an empty string, and path stays null when no file was
        // written.
        return new DFeStoredDocument(chave??"",schema,xml,path,completo);
    }
    
    /// <summary>
    /// Matches by local name only, ignoring namespaces, and trims the text; returns null when the
    /// element is absent.
    /// </summary>
    private static string? Find(XDocument x,string name)=>x.Descendants().FirstOrDefault(e=>e.Name.LocalName==name)?.Value?.Trim();
    private static string S(XElement x,string n)=>x.Descendants().FirstOrDefault(e=>e.Name.LocalName==n)?.Value?.Trim()??"";
    /// <summary>
    /// Returns 0 when the element is missing or not an integer.
    /// </summary>
    private static int I(XElement x,string n)=>int.TryParse(S(x,n),out var v)?v:0;
    /// <summary>
    /// Requires exactly 44 characters, all digits.
    /// </summary>
    private static void ValidateKey(string k){if(k.Length!=44||!k.All(char.IsDigit))throw new ArgumentException("Chave NF-e deve conter 44 dígitos.");}
}
