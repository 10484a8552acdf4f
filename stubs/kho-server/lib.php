<?php
// Stand-in for the kho (driver store) server: the shared part of its api/ endpoints.
// Machine token in token.txt, accounts in accounts.json; data in KHO_SERVER_DATA (outside git).

function answer($data, $status = 200)
{
    http_response_code($status);
    header('Content-Type: application/json; charset=utf-8');
    echo json_encode($data, JSON_UNESCAPED_UNICODE | JSON_UNESCAPED_SLASHES);
    exit;
}

function refuse($status, $message)
{
    answer(['ok' => false, 'message' => $message], $status);
}

function data_dir($part)
{
    $root = getenv('KHO_SERVER_DATA') ?: sys_get_temp_dir() . '/kho-server-data';
    $dir = $root . '/' . $part;
    if (!is_dir($dir)) mkdir($dir, 0777, true);
    return $dir;
}

function request_body()
{
    static $body = null;
    if ($body === null) $body = json_decode(file_get_contents('php://input'), true) ?: [];
    return $body;
}

function field($name)
{
    return $_POST[$name] ?? $_GET[$name] ?? request_body()[$name] ?? '';
}

function require_token()
{
    $expected = trim(file_get_contents(__DIR__ . '/token.txt'));
    $given = $_SERVER['HTTP_X_TOKEN'] ?? field('token');
    if (!hash_equals($expected, (string)$given)) refuse(403, 'Mã kết nối máy chủ không đúng.');
}

function session_answer($token, $session)
{
    return ['ok' => true, 'username' => $session['username'], 'role' => $session['role'], 'userToken' => $token,
        'expires' => $session['expires'], 'downloadKbps' => $session['downloadKbps']];
}

// Phiên còn hạn theo X-User-Session / userSession, hoặc null.
function current_session(&$token)
{
    $token = $_SERVER['HTTP_X_USER_SESSION'] ?? field('userSession');
    if (!preg_match('/^[a-f0-9]{32,128}$/', $token)) return null;
    $file = data_dir('sessions') . '/' . $token . '.json';
    if (!is_file($file)) return null;
    $session = json_decode(file_get_contents($file), true);
    return $session['expires'] > time() ? $session : null;
}

function require_vip()
{
    $session = current_session($token);
    if ($session === null || $session['role'] !== 'vip') refuse(403, 'Cần tài khoản VIP để gửi gói lên kho.');
}

// Mã gói: SHA-256 của các dòng "đường/dẫn|sha256" đã sắp xếp, nối bằng "\n".
function package_id($files)
{
    sort($files, SORT_STRING);
    return hash('sha256', implode("\n", $files));
}

function unpack_7z($archive)
{
    $dir = data_dir('unpack') . '/' . bin2hex(random_bytes(8));
    $tool = trim(shell_exec('command -v 7zz || command -v 7z'));
    exec(escapeshellarg($tool) . ' x -y -o' . escapeshellarg($dir) . ' ' . escapeshellarg($archive) . ' 2>&1', $out, $code);
    if ($code !== 0) refuse(400, 'Không giải nén được gói: ' . implode(' ', $out));
    return $dir;
}

function listed_files($dir)
{
    $files = [];
    $items = new RecursiveIteratorIterator(new RecursiveDirectoryIterator($dir, FilesystemIterator::SKIP_DOTS));
    foreach ($items as $item) {
        if ($item->isFile()) $files[] = substr($item->getPathname(), strlen($dir) + 1) . '|' . hash_file('sha256', $item->getPathname());
    }
    return $files;
}

function hardware_ids($info)
{
    $ids = [];
    foreach ($info['devices'] ?? [] as $device) {
        foreach ($device['hardwareIds'] ?? [] as $id) $ids[strtoupper($id)] = true;
    }
    return $ids;
}

// Kho đã có gói: thêm thiết bị mang mã phần cứng mới (cap-nhat), không thì da-co. Chưa có: null.
function merge_existing($id, $info)
{
    $file = data_dir('store') . '/' . $id . '/info.json';
    if (!is_file($file)) return null;
    $stored = json_decode(file_get_contents($file), true);
    $known = hardware_ids($stored);
    $added = 0;
    foreach ($info['devices'] ?? [] as $device) {
        $ids = hardware_ids(['devices' => [$device]]);
        if (array_diff_key($ids, $known)) {
            $stored['devices'][] = $device;
            $known += $ids;
            $added++;
        }
    }
    if ($added === 0) return ['ok' => true, 'exists' => true, 'status' => 'da-co', 'message' => 'Đã có sẵn trong kho.'];
    file_put_contents($file, json_encode($stored, JSON_UNESCAPED_UNICODE | JSON_UNESCAPED_SLASHES));
    return ['ok' => true, 'exists' => true, 'status' => 'cap-nhat', 'message' => 'Đã có trong kho — thêm ' . $added . ' linh kiện mới.'];
}

// Nhận thư mục đã giải nén vào kho (hoặc cập nhật gói đã có).
function store_package($dir, $info)
{
    $id = package_id(listed_files($dir));
    $existing = merge_existing($id, $info);
    if ($existing !== null) return $existing + ['id' => $id];
    $target = data_dir('store') . '/' . $id;
    mkdir($target);
    rename($dir, $target . '/files');
    file_put_contents($target . '/info.json', json_encode($info, JSON_UNESCAPED_UNICODE | JSON_UNESCAPED_SLASHES));
    return ['ok' => true, 'status' => 'moi', 'message' => 'Đã nhận gói mới vào kho.', 'id' => $id];
}
