<?php
// Stands in for the vendor's update.php (UpdateConfiguration.UpdateEndpointUrl), which is not
// reachable here. Served by PHP's built-in server:
//   SIGNATUREAUDIT_RELEASES=FOLDER php -S 127.0.0.1:PORT -t stubs/update-server
// FOLDER (default: releases beside this file) holds installers named NAME-VERSION.exe or .msi,
// each with optional notes in NAME-VERSION.txt. GET update.php answers the newest one as
// {"version", "url", "sha256", "notes"}; GET update.php/FILE serves that installer.
// It does not look at the caller's version, sign anything or keep any state.
$dir = getenv('SIGNATUREAUDIT_RELEASES') ?: __DIR__ . '/releases';

if (!empty($_SERVER['PATH_INFO'])) {
    $file = $dir . '/' . basename($_SERVER['PATH_INFO']);
    if (!is_file($file)) {
        http_response_code(404);
        exit;
    }
    header('Content-Type: application/octet-stream');
    header('Content-Length: ' . filesize($file));
    readfile($file);
    exit;
}

$newest = null;
foreach (glob($dir . '/*') as $file) {
    if (preg_match('/-(\d+(?:\.\d+){1,3})\.(?:exe|msi)$/', $file, $m)
        && ($newest === null || version_compare($m[1], $newest[1], '>'))) {
        $newest = [$file, $m[1]];
    }
}
if ($newest === null) {
    http_response_code(404);
    exit;
}

[$file, $version] = $newest;
$notes = preg_replace('/\.(exe|msi)$/', '.txt', $file);
header('Content-Type: application/json');
echo json_encode([
    'version' => $version,
    'url' => 'http://' . $_SERVER['HTTP_HOST'] . $_SERVER['SCRIPT_NAME'] . '/' . rawurlencode(basename($file)),
    'sha256' => hash_file('sha256', $file),
    'notes' => is_file($notes) ? trim(file_get_contents($notes)) : '',
], JSON_UNESCAPED_UNICODE | JSON_UNESCAPED_SLASHES);
