/*
 * Tests the BibliotecaComum library in-process: each test works in its own random temporary
 * folder, which Dispose deletes if it was created. Projeto files are saved and reread, and
 * Compilar is checked for a missing subproject and for the Nenhum type. ArquivoIni is checked for
 * malformed input and for copies that carry unsaved changes. The class is its own
 * ISaidaCompilacao, so compile errors land in _erros and all other output is discarded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BibliotecaComum;
using Xunit;

namespace Testes
{
    /// <summary>
    /// Usa a BibliotecaComum como um programa próprio a usaria.
    /// </summary>
    public class TestesBiblioteca : IDisposable, ISaidaCompilacao
    {
        /// <summary>
        /// The path is only chosen here, not created, so Dispose must check that it exists first.
        /// </summary>
        private string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Filled only by Erro, in call order; CompilarSemSubprojetoOuSemTipo compares the whole
        /// list.
        /// </summary>
        private List<string> _erros = new List<string>();

        public void Dispose()
        {
            if (Directory.Exists(_dir))
                Directory.Delete(_dir, true);
        }

        #region Implementação da interface
        /// <summary>
        /// Normal output is ignored because these tests assert only on errors and return values.
        /// </summary>
        void ISaidaCompilacao.Escrever(string txt) { }
        void ISaidaCompilacao.EscreverNL(string txt) { }
        void ISaidaCompilacao.Retorno(string txt) { }
        void ISaidaCompilacao.AtualizarInterface() { }
        void ISaidaCompilacao.ArquivoExecutavel(string arq) { }
        void ISaidaCompilacao.Erro(string msg)
        {
            _erros.Add(msg);
        }
        #endregion

        [Fact]
        public void ProjetoSalvoELidoDeNovo()
        {
            Projeto projeto = new Projeto(_dir);
            // The folder does not exist yet, so there is no saved project to load.
            Assert.False(projeto.Existia);
            projeto.Nome = "Teste";
            projeto.Tipo = TipoDeProjeto.BinarioDOS;
            projeto.ArquivoPrincipal = "main.asm";
            projeto.ComandoExterno = "make A=1";
            projeto.Adicionar("main.asm", AcaoArquivo.CompilarAssembly);
            projeto.Adicionar("textos.txt", AcaoArquivo.CompilarTraducao);
            projeto.Adicionar("leiame.txt", AcaoArquivo.Nenhuma);
            projeto.AdicionarSubProjeto("um");
            projeto.AdicionarSubProjeto("dois");
            // Removing "um" after adding it must leave only "dois" in the saved file.
            projeto.RemoverSubProjeto("um");
            projeto.Salvar();

            Projeto lido = new Projeto(_dir);
            Assert.True(lido.Existia);
            Assert.Equal("Teste", lido.Nome);
            Assert.Equal(TipoDeProjeto.BinarioDOS, lido.Tipo);
            Assert.Equal("main.asm", lido.ArquivoPrincipal);
            Assert.Equal("make A=1", lido.ComandoExterno);
            // Files come back in the order they were added, not sorted.
            Assert.Equal(new string[] { "main.asm", "textos.txt", "leiame.txt" }, lido.Arquivos);
            Assert.Equal(AcaoArquivo.CompilarAssembly, lido.LerAcaoArquivo("main.asm"));
            Assert.Equal(AcaoArquivo.CompilarTraducao, lido.LerAcaoArquivo("textos.txt"));
            Assert.Equal(AcaoArquivo.Nenhuma, lido.LerAcaoArquivo("leiame.txt"));
            Assert.Equal(new string[] { "dois" }, lido.SubProjetos);
        }

        [Fact]
        public void CompilarSemSubprojetoOuSemTipo()
        {
            Projeto projeto = new Projeto(_dir);
            projeto.AdicionarSubProjeto("falta");
            // A listed subproject that cannot be found makes Compilar fail, and the message is the
            // given format with {0} replaced by the subproject name.
            Assert.False(projeto.Compilar(this, "Compilar.dll", "", "Not found {0}", "nasm"));
            Assert.Equal(new string[] { "Not found falta" }, _erros);

            projeto.RemoverSubProjeto("falta");
            projeto.Tipo = TipoDeProjeto.Nenhum;
            // With type Nenhum the compile succeeds without generating projeto.asm.
            Assert.True(projeto.Compilar(this, "Compilar.dll", "", "Not found {0}", "nasm"));
            Assert.False(File.Exists(Path.Combine(_dir, "projeto.asm")));
        }

        [Fact]
        public void FormatosInvalidos()
        {
            ArquivoIni ini = new ArquivoIni(Path.Combine(_dir, "x.ini"));
            FormatException e = Assert.Throws<FormatException>(() => ini.ImportarBruto(new string[] { "[A]", "b=1", "", "sem igual" }));
            Assert.EndsWith("linha 4", e.Message);

            Directory.CreateDirectory(_dir);
            File.WriteAllLines(Path.Combine(_dir, "projeto.hpj"), new string[] { "[Projeto]", "Tipo=exe" });
            // "exe" is not one of the known type values, so only reading Tipo throws, not loading
            // the project.
            Assert.Throws<NotImplementedException>(() => new Projeto(_dir).Tipo);
        }

        [Fact]
        public void DuplicarComAlteracoesNaoSalvas()
        {
            ArquivoIni ini = new ArquivoIni(Path.Combine(_dir, "x.ini"));
            ini.Gravar("A", "b", "1");
            // The copy takes the value written in memory even though the original was never saved.
            ArquivoIni copia = ini.Duplicar(Path.Combine(_dir, "y.ini"));
            copia.Gravar("A", "c", "2");
            Assert.Equal(new string[] { "[A]", "b=1", "c=2" }, copia.ExportarBruto());
        }
    }
}
