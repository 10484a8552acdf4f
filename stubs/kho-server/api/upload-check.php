<?php
// Stand-in kho server: does the store already hold the package of this manifest?
require __DIR__ . '/../lib.php';
require_token();
require_vip();
$manifest = json_decode(field('manifest'), true);
if (!is_array($manifest) || empty($manifest['files'])) refuse(400, 'Thiếu danh sách file của gói.');
$existing = merge_existing(package_id($manifest['files']), $manifest['info'] ?? []);
answer($existing ?? ['ok' => true, 'exists' => false]);
