/*
 * Static settings store backed by the INI file "hcadd.cfg" in the user's local application data
 * folder. Iniciar must run before any property is read, since every property goes through the
 * ArquivoIni it creates and ASM also needs the stored executable path. Getters return a default
 * when the key is absent. Setters for ASM, Traducao and UltimoProjeto write and save the file at
 * once, while the DiretorioProjetos setter only calls Gravar.
 */
using System;
using System.IO;
using System.Globalization;
using BibliotecaComum;

namespace Compilar
{
    class Config
    {
        static ArquivoIni _ini;
        static string _cfg = null;
        static string _exeEndereco;

        /// <summary>
        /// Set to whether the configuration file already existed when Iniciar ran.
        /// </summary>
        static bool _novoArqConfig = false;
        public static bool NovoArqConfig
        {
            get { return _novoArqConfig; }
        }

        public static string EnderecoCfg { get { return _cfg; } }

        public static void Iniciar(string exeEndereco)
        {
            _exeEndereco = exeEndereco;

            string cfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "hcadd.cfg");
            _cfg = cfg;
            _novoArqConfig = File.Exists(cfg);
            _ini = new ArquivoIni(cfg);
        }

        /// <summary>
        /// Deletes the file and reloads from scratch, reusing the executable path stored by an
        /// earlier Iniciar call.
        /// </summary>
        public static void RedefinirTudo()
        {
            string cfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "hcadd.cfg");
            if (File.Exists(cfg))
                File.Delete(cfg);

            Iniciar(_exeEndereco);
        }

        public static string DiretorioProjetos
        {
            get
            {
                return _ini.Ler("AmbienteDeDesenvolvimento", "DiretorioProjetos", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            }
            set
            {
                _ini.Gravar("AmbienteDeDesenvolvimento", "DiretorioProjetos", value);
            }
        }

        public static string ASM
        {
            get
            {
                return _ini.Ler("ASM", "EXE", Path.Combine(Path.GetDirectoryName(_exeEndereco), "BRASM.EXE"));
            }
            set
            {
                _ini.Gravar("ASM", "EXE", value);
                _ini.SalvarArquivo();
            }
        }

        public static string Traducao
        {
            get
            {
                // With no saved value, this joins the upper-cased UI language and region codes, so
                // Portuguese UI in Brazil gives "PT" + "BR" = "PTBR".
                return _ini.Ler("AmbienteDeDesenvolvimento", "Traducao",
                     CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToUpper() + 
                     RegionInfo.CurrentRegion.TwoLetterISORegionName.ToUpper());
            }
            set
            {
                _ini.Gravar("AmbienteDeDesenvolvimento", "Traducao", value);
                _ini.SalvarArquivo();
            }
        }

        public static string UltimoProjeto
        {
            get
            {
                return _ini.Ler("AmbienteDeDesenvolvimento", "UltimoProjeto", "");
            }
            set
            {
                _ini.Gravar("AmbienteDeDesenvolvimento", "UltimoProjeto", value);
                _ini.SalvarArquivo();
            }
        }

    }
}
