/*
 * Runs the built Compilar.dll as a separate dotnet process, as a user would, inside a random
 * temporary folder. The constructor writes an hcadd.cfg that names the assembler, and Executar
 * makes that folder both the working directory and XDG_DATA_HOME, so each run reads that config.
 * EscreverProjeto builds a main project with one subproject. The tests then check the console
 * output, the generated projeto.asm and the binaries. The tests expect nasm at /usr/bin/nasm.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Testes
{
    /// <summary>
    /// Executa o Compilar como o usuário: dotnet Compilar.dll, com o hcadd.cfg numa pasta temporária.
    /// </summary>
    public class TestesCompilar : IDisposable
    {
        private string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public TestesCompilar()
        {
            Directory.CreateDirectory(_dir);
            Escrever("hcadd.cfg", "[ASM]", "EXE=/usr/bin/nasm");
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        #region Auxiliares
        private void Escrever(string arquivo, params string[] linhas)
        {
            string endereco = Path.Combine(_dir, arquivo);
            // Creates subfolders such as proj/sub before writing into them.
            Directory.CreateDirectory(Path.GetDirectoryName(endereco));
            File.WriteAllLines(endereco, linhas);
        }

        private void EscreverProjeto(string tipo)
        {
            // lib.asm is listed before main.asm and notas.txt is a translation file, so the
            // assertions can show that the main file is included first and that non-assembly files
            // are left out.
            Escrever("proj/projeto.hpj", "[Projeto]", "Nome=Principal", "Tipo=" + tipo, "RotinaInicial=Inicio",
                "Arquivo=main.asm", "[Arquivos]", "lib.asm=asm", "main.asm=asm", "notas.txt=trad",
                "[SubProjetos]", "sub=COMPILAR");
            Escrever("proj/main.asm", "Inicio:", "    call Ajuda", "    ret");
            Escrever("proj/lib.asm", "Ajuda:", "    ret");
            // If this file were ever included, the %error directive would make nasm fail.
            Escrever("proj/notas.txt", "%error nao deve ser incluido");
            Escrever("proj/sub/projeto.hpj", "[Projeto]", "Nome=Sub", "Tipo=bin", "RotinaInicial=Ini",
                "Arquivo=s.asm", "[Arquivos]", "s.asm=asm");
            Escrever("proj/sub/s.asm", "Ini: ret");
        }

        /// <returns>A saída padrão e a saída de erro do programa</returns>
        private string[] Executar(params string[] argumentos)
        {
            ProcessStartInfo pi = new ProcessStartInfo("dotnet");
            pi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Compilar.dll"));
            foreach (string a in argumentos)
                pi.ArgumentList.Add(a);
            pi.Environment["XDG_DATA_HOME"] = _dir;
            pi.WorkingDirectory = _dir;
            pi.RedirectStandardOutput = true;
            pi.RedirectStandardError = true;
            using (Process p = Process.Start(pi))
            {
                // Both pipes are drained asynchronously before waiting; otherwise a child that
                // fills one pipe would block, as ErrosDoMontador provokes with 1500 errors.
                System.Threading.Tasks.Task<string> erro = p.StandardError.ReadToEndAsync();
                System.Threading.Tasks.Task<string> saida = p.StandardOutput.ReadToEndAsync();
                // After a 60-second limit the whole process tree is killed, so a hung run cannot
                // block the suite forever.
                if (!p.WaitForExit(60000))
                    p.Kill(true);
                return new string[] { saida.Result, erro.Result };
            }
        }
        #endregion

        /// <summary>
        /// Each case gives the project type, the expected output extension and the origin directive
        /// expected in projeto.asm.
        /// </summary>
        [Theory]
        [InlineData("com", "com", "org 0x100")]
        [InlineData("bin", "sys", "org 0")]
        [InlineData("husis", "prg", "org 0")]
        public void CompilaProjetoESubprojeto(string tipo, string extensao, string origem)
        {
            EscreverProjeto(tipo);

            string[] r = Executar("proj");

            Assert.Equal(string.Empty, r[1]);
            Assert.Contains("| sub |", r[0]);
            // The subproject's name must appear in the output before the main project's name, so
            // it is compiled first.
            Assert.True(r[0].IndexOf(": Sub") < r[0].IndexOf(": Principal"));
            // The subproject has type bin, which produces a .sys file.
            Assert.True(File.Exists(Path.Combine(_dir, "proj/sub/projeto.sys")));
            string asm = File.ReadAllText(Path.Combine(_dir, "proj/projeto.asm"));
            // The generated source starts with the origin, then a jump to RotinaInicial, with "\n"
            // line endings.
            Assert.Contains(origem + "\njmp Inicio", asm);
            Assert.Contains("%include \"main.asm\"\n%include \"lib.asm\"", asm);
            Assert.DoesNotContain("notas.txt", asm);
            Assert.True(new FileInfo(Path.Combine(_dir, "proj/projeto." + extensao)).Length > 0);
        }

        [Fact]
        public void ArgumentosInvalidos()
        {
            // With no arguments the usage text goes to standard output.
            Assert.Contains("Usage: Compilar [Project's Path] [/PAUSA]", Executar()[0]);
            Assert.Contains("Project not found.", Executar("vazio")[1]);
            // Um arquivo sem pasta no endereço: a pasta é a atual.
            Assert.Contains("Project not found.", Executar("hcadd.cfg")[1]);
        }

        [Fact]
        public void ErrosDoMontador()
        {
            EscreverProjeto("com");
            // Mais erros do que cabem no buffer do pipe.
            string[] linhas = new string[1500];
            linhas[0] = "Ajuda:";
            for (int i = 1; i < linhas.Length; i++)
                linhas[i] = "    instrucaoinvalida ax";
            Escrever("proj/lib.asm", linhas);
            string[] r = Executar("proj");
            // Both the first and the last error line must be on stderr, proving nothing was lost
            // from the full output.
            Assert.Contains("lib.asm:2: error", r[1]);
            Assert.Contains("lib.asm:1500: error", r[1]);
            Assert.False(File.Exists(Path.Combine(_dir, "proj/projeto.com")));

            Escrever("hcadd.cfg", "[ASM]", "EXE=" + Path.Combine(_dir, "naoexiste"));
            // Only the file name of the missing assembler is reported, not its full path.
            Assert.Contains("Not found naoexiste", Executar("proj")[1]);
        }
    }
}
