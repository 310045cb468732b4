/*
 * Command-line entry point that builds one project: it loads settings from the per-user
 * configuration file, takes a project directory (or a file inside it) from the arguments, and
 * hands the build to Projeto.Compilar. Progress goes to standard output and errors to standard
 * error through the nested SaidaCompilacao. Config.Iniciar runs first because Config.ASM, passed
 * to the build, reads the loaded settings.
 */
using System;
using System.IO;
using BibliotecaComum;

namespace Compilar
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            string exeEndereco = System.Reflection.Assembly.GetExecutingAssembly().Location;
            Config.Iniciar(exeEndereco);
            Console.WriteLine("Config: " + Config.EnderecoCfg);            
            
            bool pausa = false;
            // The switch must be the second argument and match "/PAUSA" exactly. Any other count,
            // or two arguments with a different second one, prints usage.
            if (args.Length == 2 && args[1] == "/PAUSA")
                pausa = true;
            else if (args.Length != 1)
            {
                Console.WriteLine("Modo de Uso: Compilar [Diretório do projeto] [/PAUSA]");
                Console.WriteLine("Usage: Compilar [Project's Path] [/PAUSA]");
                // Jumps past the build to the shared exit; pausa is still false on this path, so
                // the program just ends.
                goto Encerrar;
            }

            string Dir = args[0];            
            // A path naming an existing file is replaced by the absolute path of its folder, so
            // "C:\Proj\main.src" becomes "C:\Proj". Anything else is passed on unchanged.
            if (File.Exists(Dir))
                Dir = Path.GetDirectoryName(Path.GetFullPath(Dir));

            Projeto projeto = new Projeto(Dir);
            
            if (!projeto.Existia)
            {
                Console.Error.WriteLine("Projeto não encontrado.");
                Console.Error.WriteLine("Project not found.");
            }
            else
            {
                // The assembler path comes from the configuration, defaulting to BRASM.EXE beside
                // this executable.
                projeto.Compilar(new SaidaCompilacao(), exeEndereco,
                    "Compilando Projeto / Building Project : ", "Não encontrado {0} / Not found {0}",
                    Config.ASM);
            }

        Encerrar:
            if (pausa)
            {
                while (Console.KeyAvailable) Console.ReadKey();
                Console.WriteLine("Pressione uma tecla para encerrar / Press any key to exit");
                Console.ReadKey();
            }
        }

        /// <summary>
        /// Sends normal build text to standard output and Retorno and Erro text to standard error.
        /// The interface-refresh and executable-file callbacks do nothing here.
        /// </summary>
        class SaidaCompilacao : ISaidaCompilacao
        {
            #region Implementação da interface
            public void Escrever(string txt)
            {
                Console.Write(txt);
            }

            public void EscreverNL(string txt)
            {
                Console.WriteLine(txt);
            }

            public void Retorno(string txt)
            {
                Console.Error.Write(txt);
            }

            public void AtualizarInterface()
            {
                
            }
            public void ArquivoExecutavel(string arq)
            {
                
            }
            public void Erro(string msg)
            {
                Console.Error.WriteLine(msg);
            }
            #endregion
        }
    }
}
