/*
 * Keeps a project's settings in an INI-style text file and builds the project by running an
 * external assembler. ArquivoIni parses the lines into a map of sections to key/value maps, and
 * edits change only that map until SalvarArquivo rebuilds the lines and writes them. Projeto wraps
 * one ArquivoIni over "projeto.hpj" in a directory and exposes settings as properties whose
 * getters also store their default when a key is missing. Compilar first builds sub-projects
 * marked "COMPILAR" depth-first, then writes projeto.asm from template files and %include lines,
 * starts the assembler in the project directory and streams its output to an ISaidaCompilacao.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;

namespace BibliotecaComum
{
    /// <summary>
    /// Holds two forms of the same data: raw lines in _bruto and parsed sections in _dados; after
    /// parsing, _dados is the one that edits change, and _bruto only catches up when gerarBruto
    /// runs.
    /// </summary>
    public class ArquivoIni
    {
        /// <summary>
        /// Target path for SalvarArquivo; the file does not have to exist yet.
        /// </summary>
        private string _endereco;

        private string[] _bruto;
        /// <summary>
        /// Section name to key to value; lookups are case-sensitive, so "Projeto" and "projeto" are
        /// different sections.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> _dados = new Dictionary<string, Dictionary<string, string>>();

        public ArquivoIni(string endereco)
        {
            // A missing file gives an empty map, so a new project starts blank and the file is
            // created on the first save.
            if (File.Exists(endereco))
                _bruto = File.ReadAllLines(endereco);
            else _bruto = new string[0];
            _endereco = endereco;
            processarBruto();
        }

        #region Métodos de processamento
        /// <summary>
        /// Rebuilds _dados from _bruto, throwing on the first bad line; key lines before any header
        /// are stored under the empty section name, which exists only if an empty "[]" header came
        /// earlier, otherwise the lookup throws.
        /// </summary>
        private void processarBruto()
        {
            _dados.Clear();

            string segmento = string.Empty;

            int nlinha = 0;
            foreach (string linha in _bruto)
            {
                // Counts blank lines too, so the number in the exception is the 1-based line of
                // the file.
                nlinha++;

                if (linha.Trim().Length == 0)
                    continue;
                if (linha.Trim().StartsWith("["))
                {
                    // Strips every leading '[' and trailing ']', e.g. "[Projeto]" gives "Projeto";
                    // a repeated header reuses the existing map, so its keys merge.
                    segmento = linha.Trim().TrimStart('[').TrimEnd(']');
                    if (!_dados.ContainsKey(segmento))
                    {
                        _dados.Add(segmento, new Dictionary<string, string>());
                    }

                }
                else
                {
                    // Splits at the first '=' only: "Nome=a=b" gives key "Nome" and value "a=b";
                    // key and value are not trimmed, so "Nome = x" stores key "Nome " and value "
                    // x".
                    string[] itens = linha.Split(new char[] { '=' }, 2);
                    if (itens.Length != 2)
                        throw new FormatException("Formato inválido na linha " + nlinha);
                    // A key repeated within one section makes Add throw instead of overwriting.
                    _dados[segmento].Add(itens[0], itens[1]);
                }
            }
        }

        /// <summary>
        /// Writes each header followed by its pairs, in dictionary enumeration order; sections with
        /// no pairs still get a header, and pairs whose value is null are left out, so a setting
        /// read with a null default is never saved.
        /// </summary>
        private void gerarBruto()
        {
            List<string> lista = new List<string>();
            foreach (KeyValuePair<string, Dictionary<string, string>> segmento in _dados)
            {
                lista.Add("[" + segmento.Key + "]");
                foreach (KeyValuePair<string, string> item in segmento.Value)
                {
                    if ((item.Key == null) | (item.Value == null))
                        continue;
                    lista.Add(item.Key + "=" + item.Value);
                }
            }
            _bruto = lista.ToArray();
        }
        #endregion

        /// <summary>
        /// Replaces all parsed data with the given lines, with the same parsing rules and
        /// exceptions as the constructor; the array itself is kept, not copied.
        /// </summary>
        public void ImportarBruto(string[] bruto)
        {
            _bruto = bruto;
            processarBruto();
        }

        /// <summary>
        /// Regenerates the lines from the current map and returns a copy, so callers can change the
        /// result without touching _bruto.
        /// </summary>
        public string[] ExportarBruto()
        {
            gerarBruto();
            string[] temp = new string[_bruto.Length];
            Array.Copy(_bruto, temp, _bruto.Length);
            return temp;
        }

        #region Métodos de interface

        /// <summary>
        /// The new instance first loads whatever file exists at novoEndereco, then the import
        /// replaces all of it with this instance's data; nothing reaches disk until SalvarArquivo
        /// is called on the copy.
        /// </summary>
        public ArquivoIni Duplicar(string novoEndereco)
        {
            ArquivoIni aini = new ArquivoIni(novoEndereco);
            aini.ImportarBruto(ExportarBruto());
            return aini;
        }

        /// <summary>
        /// An unknown section gives an empty array and, unlike Ler or Remover, does not create the
        /// section.
        /// </summary>
        public string[] Listar(string segmento)
        {
            if (_dados.ContainsKey(segmento))
            {
                List<string> listaretorno = new List<string>();
                listaretorno.AddRange(_dados[segmento].Keys);
                return listaretorno.ToArray();
            }
            return new string[0];
        }

        /// <summary>
        /// Reading has a side effect: a missing key is stored with the default, so a later save
        /// writes it, e.g. reading Nome on a new project returns "Sem nome" and adds Nome=Sem nome
        /// under [Projeto].
        /// </summary>
        public string Ler(string segmento, string chave, string definirValorSeNaoExiste)
        {
            if (_dados.ContainsKey(segmento) && _dados[segmento].ContainsKey(chave))
            {
                return _dados[segmento][chave];
            }
            else
            {
                Gravar(segmento, chave, definirValorSeNaoExiste);
                return definirValorSeNaoExiste;
            }
        }

        /// <summary>
        /// Creates the section when needed and overwrites an existing value.
        /// </summary>
        public void Gravar(string segmento, string chave, string valor)
        {
            if (!_dados.ContainsKey(segmento)) _dados.Add(segmento, new Dictionary<string, string>());
            if (!_dados[segmento].ContainsKey(chave))
                _dados[segmento].Add(chave, valor);
            else _dados[segmento][chave] = valor;
        }

        /// <summary>
        /// Creates the section even when it is absent, so removing from an unknown section leaves
        /// an empty header on the next save.
        /// </summary>
        public void Remover(string segmento, string chave)
        {
            if (!_dados.ContainsKey(segmento)) _dados.Add(segmento, new Dictionary<string, string>());
            if (_dados[segmento].ContainsKey(chave))
            {
                _dados[segmento].Remove(chave);
            }
        }

        #endregion

        /// <summary>
        /// Rewrites the whole file from the map; blank lines and the original line order within the
        /// file are not kept.
        /// </summary>
        public void SalvarArquivo()
        {
            gerarBruto();
            File.WriteAllLines(_endereco, _bruto);
        }
    }
    
    /// <summary>
    /// Stored in the file as "", "asm" and "trad" through Projeto.DeAcaoArquivo and
    /// ParaAcaoArquivo.
    /// </summary>
    public enum AcaoArquivo
    {
        Nenhuma         = 0,
        CompilarAssembly= 1,
        CompilarTraducao= 2
    }

    /// <summary>
    /// Saved as "bin", "com", "husis" and "nenhum" by Projeto.Tipo, and chooses the output
    /// extension and templates in Compilar.
    /// </summary>
    public enum TipoDeProjeto
    {
        BinarioSimples,
        BinarioDOS,
        ProgramaHUSIS,
        Nenhum
    }

    public class Projeto
    {
        private string _enderecoDir;
        private string _enderecoCfg;
        private ArquivoIni _ini;
        private bool _existia;

        /// <summary>
        /// Creates the directory when missing; _existia is taken before ArquivoIni is built, so it
        /// tells whether projeto.hpj was already on disk, which Compilar checks for sub-projects.
        /// </summary>
        public Projeto(string diretorio)
        {
            _enderecoDir = diretorio;
            if (!Directory.Exists(diretorio))
            {
                Directory.CreateDirectory(diretorio);
            }
            _enderecoCfg = Path.Combine(diretorio, "projeto.hpj");
            _existia = File.Exists(_enderecoCfg);
            _ini = new ArquivoIni(_enderecoCfg);
        }

        public bool Existia
        {
            get { return _existia; }
        }

        public string EnderecoDiretorio
        {
            get { return _enderecoDir; }
        }

        public string ArquivoConfiguracao
        {
            get {
                return Path.GetFileName(_enderecoCfg);
            }
        }

        public string Caminho(string arquivo)
        {
            return Path.Combine(_enderecoDir, arquivo);
        }

        /// <summary>
        /// "Main.ASM" gives "asm"; a name without an extension gives an empty string.
        /// </summary>
        public string Extensao(string arquivo)
        {
            return Path.GetExtension(arquivo).ToLower().Replace(".", string.Empty);
        }

        #region Propriedades do projeto
        public string Nome
        {
            // Each getter goes through Ler, so reading a missing setting stores its default in the
            // map.
            get { return _ini.Ler("Projeto", "Nome", "Sem nome"); }
            set { _ini.Gravar("Projeto", "Nome", value); }
        }

        public string Montador
        {
            get { return _ini.Ler("Projeto", "Montador", "osasm"); }
            set { _ini.Gravar("Projeto", "Montador", value); }
        }

        public TipoDeProjeto Tipo
        {
            get {
                // A missing key is stored as "husis"; any other stored text makes the getter
                // throw.
                switch (_ini.Ler("Projeto", "Tipo", "husis"))
                { 
                    case "husis":       return TipoDeProjeto.ProgramaHUSIS;
                    case "bin":         return TipoDeProjeto.BinarioSimples;
                    case "com":         return TipoDeProjeto.BinarioDOS;
                    case "nenhum":      return TipoDeProjeto.Nenhum;
                }
                throw new NotImplementedException("Tipo de Projeto não suportado");
            }
            set { 
                // A value outside the four names leaves s empty, which the getter then rejects.
                string s = string.Empty;
                switch (value)
                { 
                    case TipoDeProjeto.BinarioSimples:  s="bin"; break;
                    case TipoDeProjeto.ProgramaHUSIS:   s="husis"; break;
                    case TipoDeProjeto.BinarioDOS:      s="com"; break;
                    case TipoDeProjeto.Nenhum:          s="nenhum"; break;
                }
                _ini.Gravar("Projeto", "Tipo", s); 
            }
        }

        public bool TipoHusis
        {
            get { return Tipo == TipoDeProjeto.ProgramaHUSIS; }
            // Assigning false changes nothing; only true selects the type.
            set { if (value) Tipo = TipoDeProjeto.ProgramaHUSIS; }
        }

        public bool TipoBinario
        {
            get { return Tipo == TipoDeProjeto.BinarioSimples; }
            set { if (value) Tipo = TipoDeProjeto.BinarioSimples; }
        }

        public bool TipoBinarioDOS
        {
            get { return Tipo == TipoDeProjeto.BinarioDOS; }
            set { if (value) Tipo = TipoDeProjeto.BinarioDOS; }
        }
        
        public string RotinaInicial
        {
            // The null default is stored in the map but skipped on save, and the getter returns
            // null.
            get { return _ini.Ler("Projeto", "RotinaInicial", null); }
            set { _ini.Gravar("Projeto", "RotinaInicial", value); }
        }

        public string ArquivoPrincipal
        {
            get { return _ini.Ler("Projeto", "Arquivo", null); }
            set { _ini.Gravar("Projeto", "Arquivo", value); }
        }

        public string ExtensaoAssembly
        {
            get { return _ini.Ler("Projeto", "ExtensaoAssembly", "s"); }
            set { _ini.Gravar("Projeto", "ExtensaoAssembly", value); }
        }

        public string ComandoExterno
        {
            get { return _ini.Ler("Projeto", "Externo", null); }
            set { _ini.Gravar("Projeto", "Externo", value); }
        }
        #endregion

        #region Subprojetos
        public string[] SubProjetos
        {
            get
            {
                // Keys are sub-project directories relative to this project; the value "COMPILAR"
                // marks them for building.
                return _ini.Listar("SubProjetos");
            }
        }

        public void AdicionarSubProjeto(string sub)
        {
            _ini.Gravar("SubProjetos", sub, "COMPILAR");
        }

        public void RemoverSubProjeto(string sub)
        {
            _ini.Remover("SubProjetos", sub);
        }

        public string LerSubProjeto(string sub)
        {
            // A missing entry is stored and returned as an empty string.
            return _ini.Ler("SubProjetos", sub, string.Empty);
        }
        #endregion

        #region Arquivos
        public string[] Arquivos
        {
            get
            {
                return _ini.Listar("Arquivos");
            }
        }

        public AcaoArquivo ParaAcaoArquivo(string acao)
        {
            // Matching ignores case and surrounding spaces; any other text throws.
            switch (acao.ToLower().Trim())
            {
                case "": return AcaoArquivo.Nenhuma;
                case "asm": return AcaoArquivo.CompilarAssembly;
                case "trad": return AcaoArquivo.CompilarTraducao;
            }
            throw new NotImplementedException("Ação de arquivo não implementada");
        }

        public string DeAcaoArquivo(AcaoArquivo acao)
        {
            switch (acao)
            {
                case AcaoArquivo.Nenhuma: return string.Empty;
                case AcaoArquivo.CompilarAssembly:return "asm";
                case AcaoArquivo.CompilarTraducao:return "trad";
            }
            throw new NotImplementedException("Ação de arquivo não implementada");
        }

        public void Adicionar(string arquivo, AcaoArquivo acao)
        {
            // Behaves like GravarAcaoArquivo: it adds or overwrites the entry.
            _ini.Gravar("Arquivos", arquivo, DeAcaoArquivo(acao));
        }

        public AcaoArquivo LerAcaoArquivo(string arquivo)
        { 
            // A file with no entry is stored with an empty action and reads as Nenhuma.
            return ParaAcaoArquivo(_ini.Ler("Arquivos", arquivo, string.Empty)); 
        }

        public void GravarAcaoArquivo(string arquivo, AcaoArquivo acao)
        { 
             _ini.Gravar("Arquivos", arquivo, DeAcaoArquivo(acao)); 
        }

        public void Remover(string arquivo)
        {
            _ini.Remover("Arquivos", arquivo);
        }
        #endregion

        public void Salvar()
        {
            _ini.SalvarArquivo();
        }

        #region Compilação
        /// <summary>
        /// Compila o projeto especificado
        /// </summary>
        /// <param name="saida">Objeto que recebe as mensagens de compilação do projeto</param>
        /// <param name="enderecoExe">Endereço do executável principal</param>
        public bool Compilar(ISaidaCompilacao saida, string enderecoExe, string tradCompilandoProjeto, string tradNaoEncontrado, string asmProg)
        {
            // Sub-projects build depth-first with the same templates and assembler, and the first
            // failure stops the whole build; sub-project settings read here are not saved.
            foreach (string sub in SubProjetos)
            {
                if (LerSubProjeto(sub) == "COMPILAR")
                {
                    // Draws a box around the name, e.g. "lib" gives "+-----+", "| lib |",
                    // "+-----+".
                    saida.EscreverNL("+-"+new string('-',sub.Length)+"-+");
                    saida.EscreverNL("| "+sub+" |");
                    saida.EscreverNL("+-"+new string('-',sub.Length)+"-+");
                    Projeto subproj = new Projeto(Caminho(sub));
                    saida.EscreverNL(subproj.EnderecoDiretorio);
                    // The constructor already created the directory, so Existia is what tells
                    // whether a project file was really there.
                    if (!subproj.Existia)
                    {
                        saida.Erro(string.Format(tradNaoEncontrado, Path.GetFileName(sub)));
                        return false;
                    }
                    if (subproj.Compilar(saida, enderecoExe, tradCompilandoProjeto, tradNaoEncontrado, asmProg) == false)
                        return false;
                }
            }

            saida.EscreverNL(tradCompilandoProjeto + Nome);

            string arqtxt = string.Empty;
            string extensao = "com";
            string prebin = string.Empty;
            string posbin = string.Empty;

            foreach (string arquivo in Arquivos)
            {
                // The main file goes first and the rest follow in Arquivos order, e.g. a.s, main.s
                // (main), b.s give main.s, a.s, b.s.
                if (LerAcaoArquivo(arquivo) == AcaoArquivo.CompilarAssembly)
                {
                    if (arquivo == ArquivoPrincipal)
                        arqtxt = "%include \"" + arquivo + "\"" + Environment.NewLine + arqtxt;
                    else arqtxt += "%include \"" + arquivo + "\"" + Environment.NewLine;
                }
            }
            // Tipo is read only after the include list is built; Nenhum returns success after the
            // sub-projects without assembling anything.
            switch (Tipo)
            {
                case TipoDeProjeto.BinarioSimples:
                    extensao = "sys";
                    prebin = "prebin.asm";
                    posbin = "posbin.asm";
                    break;
                case TipoDeProjeto.BinarioDOS:
                    extensao = "com";
                    prebin = "predos.asm";
                    posbin = "posdos.asm";
                    break;
                case TipoDeProjeto.ProgramaHUSIS:
                    extensao = "prg";
                    prebin = "prehusis.asm";
                    posbin = "poshusis.asm";
                    break;
                case TipoDeProjeto.Nenhum:
                    return true;
            }
            // Templates are read from the executable's directory; when RotinaInicial is null,
            // Replace removes the placeholder.
            string textoPre = File.ReadAllText(Path.Combine(Path.GetDirectoryName(enderecoExe), prebin));
            string textoPos = File.ReadAllText(Path.Combine(Path.GetDirectoryName(enderecoExe),posbin));
            textoPre = textoPre.Replace("[ROTINAINICIAL]", RotinaInicial);
            textoPos = textoPos.Replace("[ROTINAINICIAL]", RotinaInicial);
            // Overwrites projeto.asm as prefix, includes, suffix, even when the assembler check
            // below fails.
            File.WriteAllText(Path.Combine(EnderecoDiretorio, "projeto.asm"), textoPre + Environment.NewLine + arqtxt + Environment.NewLine + textoPos);
            if (!File.Exists(asmProg))
            {
                saida.Erro(string.Format(tradNaoEncontrado, Path.GetFileName(asmProg)));
                return false;
            }
            saida.ArquivoExecutavel(Path.Combine(EnderecoDiretorio, "projeto." + extensao));
            // Output and input are relative names, so the working directory set below must be the
            // project directory.
            ProcessStartInfo pi = new ProcessStartInfo(asmProg, " -f bin -o projeto." + extensao + " projeto.asm");
            saida.EscreverNL("cd \"" + EnderecoDiretorio + "\"");
            saida.EscreverNL(pi.FileName + " " + pi.Arguments);
            pi.WorkingDirectory = EnderecoDiretorio;
            pi.RedirectStandardOutput = true;
            pi.RedirectStandardError = true;
            pi.UseShellExecute = false;
            pi.CreateNoWindow = true;

            saida.AtualizarInterface();
            Process processo = Process.Start(pi);
            // Standard error is read in the background so a full error pipe cannot block the
            // process while standard output is read synchronously here.
            System.Threading.Tasks.Task<string> lerErros = processo.StandardError.ReadToEndAsync();
            StringReader erros = null;
            char[] buffer = new char[2048];
            int count;
            bool hasAllOk = true;
            for (; ; )
            {
                // Read blocks until data arrives and returns 0 only at end of stream, so this loop
                // ends when the process closes its output.
                while ((count = processo.StandardOutput.Read(buffer, 0, buffer.Length)) > 0)
                {
                    saida.Escrever(new string(buffer, 0, count));
                    System.Threading.Thread.Sleep(100);
                    saida.AtualizarInterface();
                }
                if (erros == null)
                    erros = new StringReader(lerErros.Result);
                while ((count = erros.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Any error text counts as failure; the process exit code is never checked.
                    hasAllOk = false;
                    saida.Retorno(new string(buffer, 0, count));
                    System.Threading.Thread.Sleep(100);
                    saida.AtualizarInterface();
                }
                System.Threading.Thread.Sleep(100);
                saida.AtualizarInterface();
                // Repeats until the process has exited; once both streams are drained each pass
                // only sleeps and refreshes the interface.
                if (processo.HasExited)
                    break;
            }
            return hasAllOk;
        }
        #endregion
    }

    /// <summary>
    /// Receives build messages: Escrever gets output chunks, EscreverNL whole lines, Retorno error
    /// text, Erro failed preconditions, ArquivoExecutavel the output path, and AtualizarInterface
    /// is called between chunks.
    /// </summary>
    public interface ISaidaCompilacao
    { 
        void Escrever(string txt);
        void EscreverNL(string txt);
        void Retorno(string txt);
        void AtualizarInterface();
        void ArquivoExecutavel(string arq);
        void Erro(string msg);
    }
}
