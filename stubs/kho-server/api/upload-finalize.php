<?php
// Stand-in kho server: the chunks are whole; unpack and store the package.
require __DIR__ . '/../lib.php';
require_token();
require_vip();
$id = field('uploadId');
$part = data_dir('chunks') . '/' . $id . '.part';
if (!preg_match('/^[a-f0-9]{64}$/', $id) || !is_file($part)) refuse(400, 'Kho chưa nhận đoạn nào của gói này.');
$dir = unpack_7z($part);
unlink($part);
if (package_id(listed_files($dir)) !== $id) refuse(400, 'Gói ghép lại không khớp mã đã gửi — hãy gửi lại.');
answer(store_package($dir, json_decode(field('info'), true) ?: []));
