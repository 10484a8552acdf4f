<?php
// Stand-in kho server: sign-in (accounts of accounts.json).
require __DIR__ . '/../lib.php';
require_token();
$accounts = json_decode(file_get_contents(__DIR__ . '/../accounts.json'), true);
$account = $accounts[field('username')] ?? null;
if ($account === null || !hash_equals($account['password'], (string)field('password'))) {
    answer(['ok' => false, 'message' => 'Sai tên đăng nhập hoặc mật khẩu.']);
}
$token = bin2hex(random_bytes(24));
$session = ['username' => field('username'), 'role' => $account['role'], 'expires' => time() + 7 * 86400,
    'downloadKbps' => $account['downloadKbps']];
file_put_contents(data_dir('sessions') . '/' . $token . '.json', json_encode($session));
answer(session_answer($token, $session));
