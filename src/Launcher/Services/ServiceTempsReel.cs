using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Launcher.Modeles;

namespace Launcher.Services;

/// <summary>
/// Écoute les diffusions du canal Realtime de Supabase en WebSocket nu.
/// Protocole Phoenix : un message est un objet <c>{ topic, event, payload, ref }</c>.
/// </summary>
public sealed class ServiceTempsReel : IAsyncDisposable
{
    private readonly Uri _adresse;
    private readonly string _jeton;
    private readonly string _sujet;
    private readonly ClientWebSocket _socket = new();
    private readonly CancellationTokenSource _arret = new();
    private int _ref;

    public event Action<string>? AnnonceRecue;
    public event Action? Abonne;

    public ServiceTempsReel(Configuration config, string? jetonAcces = null, string canal = "annonces")
    {
        var base_ = config.SupabaseUrl.TrimEnd('/')
            .Replace("https://", "wss://").Replace("http://", "ws://");
        _adresse = new Uri(base_ + "/realtime/v1/websocket?apikey=" + config.CleAnon + "&vsn=1.0.0");
        // The token is fixed at construction. A later session refresh is not seen by this
        // instance.
        _jeton = jetonAcces ?? config.CleAnon;
        _sujet = "realtime:" + canal;
    }

    public async Task DemarrerAsync()
    {
        await _socket.ConnectAsync(_adresse, _arret.Token);

        await EnvoyerAsync(new
        {
            topic = _sujet,
            @event = "phx_join",
            payload = new { config = new { broadcast = new { self = false } }, access_token = _jeton },
            @ref = Suivant(),
        });

        // Both loops stop when _arret is cancelled in DisposeAsync.
        _ = Task.Run(() => EcouterAsync(_arret.Token));
        _ = Task.Run(() => BattreAsync(_arret.Token));
    }

    /// <summary>
    /// Interlocked gives unique increasing refs ("1", "2", …) even when the heartbeat and a send
    /// overlap.
    /// </summary>
    private string Suivant() => Interlocked.Increment(ref _ref).ToString();

    private async Task EnvoyerAsync(object message)
    {
        var octets = JsonSerializer.SerializeToUtf8Bytes(message);
        // ClientWebSocket allows one send at a time. The join completes before the heartbeat loop
        // starts, so the heartbeat is the only sender afterwards.
        await _socket.SendAsync(octets, WebSocketMessageType.Text, true, _arret.Token);
    }

    private async Task BattreAsync(CancellationToken arret)
    {
        while (!arret.IsCancellationRequested && _socket.State == WebSocketState.Open)
        {
            // The delay throws OperationCanceledException on stop, which ends the loop.
            await Task.Delay(TimeSpan.FromSeconds(25), arret);
            await EnvoyerAsync(new { topic = "phoenix", @event = "heartbeat", payload = new { }, @ref = Suivant() });
        }
    }

    private async Task EcouterAsync(CancellationToken arret)
    {
        var tampon = new byte[16 * 1024];
        var message = new StringBuilder();
        try
        {
            while (!arret.IsCancellationRequested && _socket.State == WebSocketState.Open)
            {
                var recu = await _socket.ReceiveAsync(tampon, arret);
                // Le serveur a fermé la connexion : on quitte la boucle plutôt que de lire le vide.
                if (recu.MessageType == WebSocketMessageType.Close) break;
                message.Append(Encoding.UTF8.GetString(tampon, 0, recu.Count));
                // A message can span several frames. Text accumulates until the last frame
                // arrives.
                if (recu.EndOfMessage)
                {
                    // Un message illisible est ignoré : l'écoute continue.
                    try { Traiter(message.ToString()); }
                    catch (Exception ex) when (ex is JsonException or InvalidOperationException) { }
                    message.Clear();
                }
            }
        }
        catch (OperationCanceledException) { /* arrêt volontaire */ }
        // Un canal coupé n'est pas une erreur fatale pour l'écran de jeu.
        catch (WebSocketException) { }
    }

    /// <summary>
    /// This runs on the receive loop's thread, so AnnonceRecue and Abonne handlers are called off
    /// the UI thread.
    /// </summary>
    private void Traiter(string json)
    {
        var noeud = System.Text.Json.Nodes.JsonNode.Parse(json);
        var evenement = noeud?["event"]?.GetValue<string>();

        // `phx_reply` : réponse à notre `phx_join`. On filtre sur `status: ok` pour ne
        // confirmer que si l'abonnement a réellement abouti.
        if (evenement == "phx_reply"
            && noeud?["topic"]?.GetValue<string>() == _sujet
            && noeud?["payload"]?["status"]?.GetValue<string>() == "ok")
        {
            Abonne?.Invoke();
            return;
        }

        // La diffusion d'un utilisateur arrive sous event = "broadcast", avec le nom réel
        // de l'événement et la charge en deuxième étage de `payload`.
        if (evenement == "broadcast"
            && noeud?["payload"]?["event"]?.GetValue<string>() == "annonce")
        {
            // A missing or null message raises nothing.
            var contenu = noeud?["payload"]?["payload"]?["message"]?.GetValue<string>();
            if (contenu is not null) AnnonceRecue?.Invoke(contenu);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops both loops. CloseAsync gets CancellationToken.None so the
        // already-cancelled token cannot abort the close.
        _arret.Cancel();
        if (_socket.State == WebSocketState.Open)
        {
            try { await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "fin", CancellationToken.None); }
            catch (WebSocketException) { }
        }
        _socket.Dispose();
    }
}
