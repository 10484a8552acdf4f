<?php
// Stand-in kho server: one .7z package in one POST.
require __DIR__ . '/../lib.php';
require_token();
require_vip();
if (($_FILES['package']['error'] ?? 1) !== UPLOAD_ERR_OK) refuse(400, 'Không nhận được file gói.');
$dir = unpack_7z($_FILES['package']['tmp_name']);
answer(store_package($dir, json_decode(field('info'), true) ?: []));
