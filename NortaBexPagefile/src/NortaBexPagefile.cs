/*
 * Reconfigures the Windows paging file through WMI so that one file on a chosen drive has fixed
 * initial and maximum sizes. Main prints the current memory, pagefile and registry state, picks a
 * target drive, and turns off automatic pagefile management. It then resizes the matching
 * Win32_PageFileSetting, deletes every other setting, and creates the target one if it is still
 * absent, before printing the state again. Each WMI step has its own try, so a failure is printed
 * and the following steps still run.
 */
using System;
using System.Management;
using Microsoft.Win32;

internal class NortaBexPagefile
{
    /// <summary>
    /// Win32_PageFileSetting sizes are in MB, so 16384 MB is 16 GB.
    /// </summary>
    const uint Inicial = 16384;     // 16 GB ja na partida
    const uint Maximo = 131072;     // cresce ate 128 GB sob aperto
    /// <summary>
    /// In bytes, to compare directly with AvailableFreeSpace: 20 * 1073741824 = 21474836480.
    /// </summary>
    const long MinimoLivre = 21474836480L; // 20 GB

    // O disco de dados (I:) persiste entre recycles - o do SO (C:) NAO.
    // Por isso I: vai na frente e C: e' so rede de seguranca.
    static string EscolheDestino()
    {
        // Order decides the winner: the first ready drive with at least MinimoLivre free is taken,
        // so with I: at 15 GB free and C: at 40 GB, C: is chosen.
        string[] candidatos = { "I", "C" };
        foreach (string letra in candidatos)
        {
            try
            {
                var dr = new System.IO.DriveInfo(letra);
                if (!dr.IsReady)
                    continue;
                long livre = dr.AvailableFreeSpace;
                // Integer division truncates, so 21.9 GB is printed as 21.
                Console.WriteLine("disco " + letra + ": livre " + livre / (1024 * 1024 * 1024) + " GB");
                if (livre >= MinimoLivre)
                    return letra + ":\\pagefile.sys";
            }
            catch (Exception ex)
            {
                Console.WriteLine("disco " + letra + ": " + ex.Message);
            }
        }
        // Null means no candidate qualified, and Main stops before changing anything.
        return null;
    }

    static void Info(string rotulo)
    {
        // memoria fisica e commit
        try
        {
            using (var cs = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize,TotalVirtualMemorySize FROM Win32_OperatingSystem"))
            foreach (ManagementObject o in cs.Get())
            {
                // WMI reports these sizes in KB, so dividing by 1048576 gives whole GB: 33554432
                // KB prints as 32.
                Console.WriteLine(rotulo + ": RAM " + (ulong)o["TotalVisibleMemorySize"] / 1048576 + " GB | commit total " + (ulong)o["TotalVirtualMemorySize"] / 1048576 + " GB");
            }
        }
        catch (Exception ex) { Console.WriteLine("aviso: leitura de memoria falhou: " + ex.Message); }

        // pagefile(s) em uso de fato
        try
        {
            using (var pf = new ManagementObjectSearcher("SELECT Name,AllocatedBaseSize,CurrentUsage FROM Win32_PageFileUsage"))
            {
                int n = 0;
                foreach (ManagementObject o in pf.Get())
                {
                    n++;
                    Console.WriteLine("pagefile em uso: " + o["Name"] + " " + o["AllocatedBaseSize"] + " MB (uso " + o["CurrentUsage"] + " MB)");
                }
                // n counts the returned instances, so an empty result still prints a line.
                if (n == 0) Console.WriteLine("pagefile em uso: NENHUM");
            }
        }
        catch { }

        // registro (o que de fato vigora no boot)
        try
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management"))
            {
                // k is null when the key is absent, and then "NULO" is printed.
                object v = k == null ? null : k.GetValue("PagingFiles");
                // PagingFiles is normally a multi-string value, which arrives as string[] and is
                // joined with " + ".
                string[] arr = v as string[];
                Console.WriteLine("registro PagingFiles: " + (arr != null ? string.Join(" + ", arr) : (v == null ? "NULO" : v.ToString())));
            }
        }
        catch (Exception ex) { Console.WriteLine("aviso: registro: " + ex.Message); }

        // gerenciamento automatico
        try
        {
            using (var cs = new ManagementObjectSearcher("SELECT AutomaticManagedPagefile FROM Win32_ComputerSystem"))
            foreach (ManagementObject o in cs.Get())
            {
                Console.WriteLine("gerenciado pelo Windows: " + o["AutomaticManagedPagefile"]);
            }
        }
        catch { }
    }

    static void Main()
    {
        Console.Title = "NortaBex - ajuste de memoria virtual (pagefile)";
        Console.WriteLine("=== NortaBex - ajuste de pagefile (H3 34 GB + text encoder 18 GB) ===");
        Console.WriteLine();

        Info("ANTES");
        Console.WriteLine();

        string destino = EscolheDestino();
        if (destino == null)
        {
            Console.WriteLine("ERRO: nenhum disco com " + MinimoLivre / (1024L * 1024 * 1024) + " GB livres. Nada feito.");
            Pausa();
            return;
        }
        Console.WriteLine("destino escolhido: " + destino + " (C: e' efemero nesta VM, I: persiste)");
        Console.WriteLine();

        // 1) desliga o automatico - sem isso o sistema reescreve o tamanho no proximo boot
        try
        {
            using (var cs = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem"))
            foreach (ManagementObject o in cs.Get())
            {
                // Put only runs when the flag is on, so a second run does not write it again.
                if ((bool)o["AutomaticManagedPagefile"])
                {
                    o["AutomaticManagedPagefile"] = false;
                    o.Put();
                    Console.WriteLine("gerenciamento automatico DESLIGADO (ele nunca crescia sozinho).");
                }
            }
        }
        catch (Exception ex) { Console.WriteLine("ERRO ao desligar o automatico: " + ex.Message); }

        // 2) ajusta o do destino e remove qualquer outro (evita vala numa letra efemera)
        try
        {
            // After this loop, only the setting whose name matches destino can remain.
            using (var ps = new ManagementObjectSearcher("SELECT * FROM Win32_PageFileSetting"))
            foreach (ManagementObject o in ps.Get())
            {
                string nome = Convert.ToString(o["Name"]);
                // The comparison ignores case, so "i:\pagefile.sys" still counts as the target.
                if (string.Equals(nome, destino, StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine("ajustando " + nome + " -> " + Inicial + " / " + Maximo + " MB");
                    o["InitialSize"] = Inicial;
                    o["MaximumSize"] = Maximo;
                    o.Put();
                }
                else
                {
                    Console.WriteLine("removendo pagefile de disco efemero/antigo: " + nome);
                    o.Delete();
                }
            }
        }
        catch (Exception ex) { Console.WriteLine("ERRO ao ajustar/remover: " + ex.Message); }

        // 3) cria o do destino se ainda nao existir
        bool existe = false;
        // The settings are queried again because step 2 only edits an entry that already exists.
        // If this query throws, existe stays false and creation is attempted.
        try
        {
            using (var ps = new ManagementObjectSearcher("SELECT * FROM Win32_PageFileSetting"))
            foreach (ManagementObject o in ps.Get())
                if (string.Equals(Convert.ToString(o["Name"]), destino, StringComparison.OrdinalIgnoreCase))
                    existe = true;
        }
        catch { }

        if (!existe)
        {
            try
            {
                // CreateInstance only builds the object locally, and Put stores it as a new
                // setting.
                using (var cls = new ManagementClass("Win32_PageFileSetting"))
                using (ManagementObject o = cls.CreateInstance())
                {
                    o["Name"] = destino;
                    o["InitialSize"] = Inicial;
                    o["MaximumSize"] = Maximo;
                    o.Put();
                    Console.WriteLine("criado " + destino + " -> " + Inicial + " / " + Maximo + " MB");
                }
            }
            catch (Exception ex) { Console.WriteLine("ERRO ao criar: " + ex.Message); }
        }

        Console.WriteLine();
        // Comparing this output with ANTES shows which settings changed. The pagefile in use
        // reflects the current boot.
        Info("DEPOIS");
        Console.WriteLine();
        Console.WriteLine("Pronto. REINICIE a VM: mudanca de pagefile so vale no boot.");
        Console.WriteLine("O arquivo " + destino + " e' criado no proximo boot com " + Inicial + " MB");
        Console.WriteLine("e cresce ate " + Maximo + " MB conforme o commit aperta.");
        Console.WriteLine();
        Console.WriteLine("O arquivo no I: persiste no recycle; o registro (no C:) nao.");
        Console.WriteLine("Se o erro voltar depois de um recycle, rode este exe de novo.");
        Pausa();
    }

    /// <summary>
    /// Called on every way out of Main, so the window stays open until Enter is pressed.
    /// </summary>
    static void Pausa()
    {
        Console.Write("Enter para fechar...");
        Console.ReadLine();
    }
}
