<?php
// Stand-in kho server: a large package in chunks, resumable.
require __DIR__ . '/../lib.php';
require_token();
require_vip();
$id = field('uploadId');
if (!preg_match('/^[a-f0-9]{64}$/', $id)) refuse(400, 'Mã gói không hợp lệ.');
$part = data_dir('chunks') . '/' . $id . '.part';
clearstatcache();
$received = is_file($part) ? filesize($part) : 0;
if ($_SERVER['REQUEST_METHOD'] === 'POST') {
    if ((int)field('offset') > $received) refuse(409, 'Đoạn gửi lệch vị trí, kho mới nhận ' . $received . ' byte.');
    if ((int)field('offset') === $received) {
        if (($_FILES['chunk']['error'] ?? 1) !== UPLOAD_ERR_OK) refuse(400, 'Không nhận được đoạn gói.');
        file_put_contents($part, file_get_contents($_FILES['chunk']['tmp_name']), FILE_APPEND);
        clearstatcache();
        $received = filesize($part);
    }
}
answer(['ok' => true, 'received' => $received]);
