# Local connector started by Trucky: serves the dashboard and /api/status on 127.0.0.1:4180 and
# reports the smart card readers present on this computer.
param([switch]$NoBrowser)

$baseUrl = 'http://127.0.0.1:4180/'
$listener = New-Object System.Net.HttpListener
$listener.Prefixes.Add($baseUrl)
$listener.Start()
if (-not $NoBrowser) { Start-Process ($baseUrl + '#dashboard') }

$dashboard = @'
<!DOCTYPE html>
<html lang="fr">
<head><meta charset="utf-8"><title>Trucky</title></head>
<body>
<main id="dashboard">
<h1>Trucky</h1>
<p>Lecteurs de carte surveillés localement :</p>
<ul id="readers"></ul>
</main>
<script>
function refresh() {
    fetch('/api/status').then(function (response) { return response.json(); }).then(function (status) {
        var list = document.getElementById('readers');
        list.innerHTML = '';
        var lines = status.readers.length ? status.readers : ['Aucun lecteur de carte connecté.'];
        lines.forEach(function (line) {
            var item = document.createElement('li');
            item.textContent = line;
            list.appendChild(item);
        });
    });
}
refresh();
setInterval(refresh, 3000);
</script>
</body>
</html>
'@

while ($listener.IsListening) {
    $context = $listener.GetContext()
    try {
        $response = $context.Response
        switch ($context.Request.Url.AbsolutePath) {
            '/' {
                $body = $dashboard
                $response.ContentType = 'text/html; charset=utf-8'
            }
            '/api/status' {
                $readers = @(Get-PnpDevice -Class SmartCardReader -PresentOnly -ErrorAction SilentlyContinue | ForEach-Object { $_.FriendlyName })
                $body = ConvertTo-Json @{ readers = $readers } -Compress
                $response.ContentType = 'application/json; charset=utf-8'
            }
            default {
                $body = 'Page introuvable.'
                $response.StatusCode = 404
            }
        }
        $bytes = [System.Text.Encoding]::UTF8.GetBytes($body)
        $response.OutputStream.Write($bytes, 0, $bytes.Length)
        $response.Close()
    } catch {
        # A failed request does not stop the listener.
    }
}
