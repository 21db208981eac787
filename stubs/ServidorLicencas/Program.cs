// Substituto do servidor de licenças, que não existe nesta máquina: recusa SEMPRE.
// Atende /ativar, /transferir e /conferir (e qualquer outra rota) com HTTP 403 e
// {"ok":false,"erro":"sem_compra","mensagem":"..."}. Não emite licença nem guarda chave.
using System;
using System.Net;
using System.Text;
using System.Text.Json;

namespace ServidorLicencas
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Só o endereço local: o padrão é http://127.0.0.1:5080/.
            var prefixo = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
            var ouvinte = new HttpListener();
            ouvinte.Prefixes.Add(prefixo);
            ouvinte.Start();
            Console.WriteLine("Servidor de licenças (substituto, sempre recusa) em " + prefixo);

            while (true)
            {
                var contexto = ouvinte.GetContext();
                string email = "";
                try
                {
                    using (var pedido = JsonDocument.Parse(contexto.Request.InputStream))
                        if (pedido.RootElement.TryGetProperty("email", out var e)) email = e.GetString() ?? "";
                }
                catch (JsonException) { /* corpo que não é JSON: recusa do mesmo jeito */ }

                var corpo = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
                {
                    ok = false,
                    erro = "sem_compra",
                    mensagem = "Não encontramos uma compra para o e-mail " + email + ".",
                }));
                contexto.Response.StatusCode = 403;
                contexto.Response.ContentType = "application/json; charset=utf-8";
                contexto.Response.OutputStream.Write(corpo, 0, corpo.Length);
                contexto.Response.Close();
                Console.WriteLine(contexto.Request.HttpMethod + " " + contexto.Request.Url.AbsolutePath + " " + email + " -> 403 sem_compra");
            }
        }
    }
}
