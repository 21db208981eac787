/*
 * Tests for Protecao. Motivo returns why a node may not be touched, or null when it may.
 * EhRecipiente tells which folders are containers whose contents are listed one by one rather than
 * as a whole.
 */
using System;
using TalneRel.Core;
using Xunit;
using static TalneRel.Tests.Arvore;

namespace TalneRel.Tests
{
    public class ProtecaoTests
    {
        [Fact]
        public void MotivoRecusaOQueOWindowsEOsProgramasPrecisam()
        {
            var raiz = Raiz();
            var agora = DateTime.Now;
            Assert.Equal("Raiz do disco", Protecao.Motivo(raiz));
            Assert.Equal("Pasta do Windows", Protecao.Motivo(Pasta(raiz, "Windows")));
            // The Windows match ignores case and covers its subfolders, but only directly under
            // the root. A Windows folder inside Documents is not protected.
            Assert.Equal("Pasta do Windows", Protecao.Motivo(Pasta(raiz, @"windows\System32")));
            Assert.Null(Protecao.Motivo(Pasta(raiz, @"Users\ana\Documents\Windows")));
            // Attribute 0x4 alone protects a file. A folder needs 0x6 and is not protected by 0x4
            // alone.
            Assert.Equal("Arquivo do Windows", Protecao.Motivo(Arquivo(Pasta(raiz, "Dados"), "x.bin", 1, agora, atributos: 0x4)));
            Assert.Equal("Pasta do Windows", Protecao.Motivo(Pasta(raiz, "Oculta", atributos: 0x6)));
            Assert.Null(Protecao.Motivo(Pasta(raiz, "SoSistema", atributos: 0x4)));
            // The Default profile is protected as a whole, beyond the ordinary profiles' own
            // rules.
            Assert.Equal("Perfil do Windows", Protecao.Motivo(Pasta(raiz, @"Users\Default\Desktop")));
            Assert.Equal("Configurações dos programas (AppData)", Protecao.Motivo(Pasta(raiz, @"Users\ana\AppData\Local")));
            // A profile folder whose name starts with a dot counts as program settings. NTUSER.DAT
            // in a profile counts as a Windows file.
            Assert.Equal("Configurações dos programas", Protecao.Motivo(Pasta(raiz, @"Users\ana\.vscode")));
            Assert.Equal("Arquivo do Windows", Protecao.Motivo(Arquivo(Pasta(raiz, @"Users\ana"), "NTUSER.DAT", 1, agora)));
            Assert.Null(Protecao.Motivo(Arquivo(Pasta(raiz, @"Users\ana\Documents"), "foto.jpg", 1, agora)));
        }

        [Fact]
        public void RecipientesSaoARaizUsersOPerfilESuasPastasConhecidas()
        {
            var raiz = Raiz();
            Assert.True(Protecao.EhRecipiente(raiz));
            Assert.True(Protecao.EhRecipiente(Pasta(raiz, "Users")));
            Assert.True(Protecao.EhRecipiente(Pasta(raiz, @"Users\ana")));
            // Known folders are also recognised by a localized name (Documentos) and by a OneDrive
            // name with a suffix.
            Assert.True(Protecao.EhRecipiente(Pasta(raiz, @"Users\ana\Documentos")));
            Assert.True(Protecao.EhRecipiente(Pasta(raiz, @"Users\ana\OneDrive - Empresa")));
            // A subfolder of a known folder, or an unknown profile folder, is not a container.
            // Neither is a Documents folder outside Users.
            Assert.False(Protecao.EhRecipiente(Pasta(raiz, @"Users\ana\Documents\Trabalho")));
            Assert.False(Protecao.EhRecipiente(Pasta(raiz, @"Users\ana\Projetos")));
            Assert.False(Protecao.EhRecipiente(Pasta(raiz, @"Dados\Documents")));
        }
    }
}
