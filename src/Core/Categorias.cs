/*
 * Classifies files by extension into Categoria values and supplies each category's display label,
 * icon glyph and color. The static constructor fills the extension table once; after that it is
 * only read through DoNome.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace TalneRel.Core
{
    public static class Categorias
    {
        /// <summary>
        /// Keys are extensions without the dot, matched ignoring case.
        /// </summary>
        private static readonly Dictionary<string, Categoria> PorExtensao = new Dictionary<string, Categoria>(StringComparer.OrdinalIgnoreCase);

        public static readonly string GlifoPasta = "\uF12B";
        /// <summary>
        /// Display order for categories: the enum's order without Pasta, with Outro last.
        /// </summary>
        public static readonly Categoria[] Todas = { Categoria.Video, Categoria.Imagem, Categoria.Audio, Categoria.Documento, Categoria.Projeto, Categoria.Compactado, Categoria.Instalador, Categoria.Programa, Categoria.Sistema, Categoria.Outro };

        /// <summary>
        /// Registrar overwrites, so an extension listed twice would take the later call's category.
        /// </summary>
        static Categorias()
        {
            Registrar(Categoria.Video, "mp4 mkv avi mov wmv flv webm m4v mpg mpeg ts m2ts mts 3gp vob ogv");
            Registrar(Categoria.Imagem, "jpg jpeg png gif bmp tif tiff webp heic heif raw cr2 cr3 nef arw dng ico svg jfif avif tga exr hdr dds");
            Registrar(Categoria.Audio, "mp3 wav flac aac ogg m4a wma opus aiff aif mid midi");
            Registrar(Categoria.Documento, "pdf doc docx xls xlsx xlsm ppt pptx odt ods odp txt rtf csv epub mobi md");
            Registrar(Categoria.Projeto, "psd psb ai indd xd fig sketch blend max ma mb c4d fbx obj stl 3ds skp spp sbs sbsar kra xcf prproj aep veg drp mlt flp als ptx");
            Registrar(Categoria.Compactado, "zip rar 7z tar gz bz2 xz tgz zst cab");
            Registrar(Categoria.Instalador, "exe msi msix msixbundle appx appxbundle iso img vhd vhdx apk");
            Registrar(Categoria.Programa, "dll pak pck ucas utoc rpf big cpk sga bundle asset assets resource resources uasset umap bsa ba2 vpk gcf forge wad bnk pdb");
            Registrar(Categoria.Sistema, "sys drv efi mui cat inf etl evtx dmp regtrans-ms blf");
        }

        private static void Registrar(Categoria c, string extensoes)
        {
            foreach (var e in extensoes.Split(' ')) PorExtensao[e] = c;
        }

        /// <summary>
        /// Looks up the text after the last dot. No dot, a trailing dot or an unknown extension
        /// gives Outro. Examples: Clip.MP4 gives Video, backup.tar.gz looks up gz and gives
        /// Compactado, .gitignore looks up gitignore and gives Outro.
        /// </summary>
        public static Categoria DoNome(string nome)
        {
            int i = nome.LastIndexOf('.');
            if (i < 0 || i == nome.Length - 1) return Categoria.Outro;
            Categoria c;
            return PorExtensao.TryGetValue(nome.Substring(i + 1), out c) ? c : Categoria.Outro;
        }

        /// <summary>
        /// Range test on the enum's numeric order. With the order Todas lists, it accepts Video
        /// through Instalador and rejects Programa, Sistema and Outro, so Antigos never lists loose
        /// program or system files.
        /// </summary>
        public static bool EhConteudo(Categoria c)
        {
            return c >= Categoria.Video && c <= Categoria.Instalador;
        }

        /// <summary>
        /// Any value without its own case, Outro included, reads Outros.
        /// </summary>
        public static string Nome(Categoria c)
        {
            switch (c)
            {
                case Categoria.Video: return "Vídeo";
                case Categoria.Imagem: return "Imagem";
                case Categoria.Audio: return "Música e áudio";
                case Categoria.Documento: return "Documento";
                case Categoria.Projeto: return "Projeto";
                case Categoria.Compactado: return "Compactado";
                case Categoria.Instalador: return "Instalador";
                case Categoria.Programa: return "Programa ou jogo";
                case Categoria.Sistema: return "Sistema";
                default: return "Outros";
            }
        }

        /// <summary>
        /// The default glyph serves Outro and any unlisted value.
        /// </summary>
        public static string Glifo(Categoria c)
        {
            switch (c)
            {
                case Categoria.Video: return "\uE714";
                case Categoria.Imagem: return "\uEB9F";
                case Categoria.Audio: return "\uE8D6";
                case Categoria.Documento: return "\uE8A5";
                case Categoria.Projeto: return "\uE790";
                case Categoria.Compactado: return "\uF012";
                case Categoria.Instalador: return "\uE7B8";
                case Categoria.Programa: return "\uE7FC";
                case Categoria.Sistema: return "\uE770";
                default: return "\uE7C3";
            }
        }

        /// <summary>
        /// The default color is shared by Outro and any unlisted value.
        /// </summary>
        public static Color Cor(Categoria c)
        {
            switch (c)
            {
                case Categoria.Video: return Color.FromRgb(0xA3, 0x5B, 0xFF);
                case Categoria.Imagem: return Color.FromRgb(0x00, 0xB8, 0xFF);
                case Categoria.Audio: return Color.FromRgb(0xFF, 0x5B, 0xB0);
                case Categoria.Documento: return Color.FromRgb(0xFF, 0xB0, 0x20);
                case Categoria.Projeto: return Color.FromRgb(0xFF, 0xD8, 0x4D);
                case Categoria.Compactado: return Color.FromRgb(0xFF, 0x7A, 0x45);
                case Categoria.Instalador: return Color.FromRgb(0xFF, 0x4D, 0x6A);
                case Categoria.Programa: return Color.FromRgb(0x00, 0xE5, 0xA0);
                case Categoria.Sistema: return Color.FromRgb(0x6B, 0x7A, 0x99);
                default: return Color.FromRgb(0x4C, 0x58, 0x70);
            }
        }
    }
}
