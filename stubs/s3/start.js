// Starts the S3 stand-in (@20minutes/s3rver) for this project's tests and local runs; credentials S3RVER / S3RVER.
const os = require('node:os');
const path = require('node:path');
const S3rver = require('@20minutes/s3rver');

const port = Number(process.env.S3_STUB_PORT || 4569);
const directory = process.env.S3_STUB_DIR || path.join(os.tmpdir(), 's3-stand-in');
const buckets = (process.env.S3_STUB_BUCKETS || 'files').split(',').map((b) => b.trim()).filter(Boolean);

new S3rver({ port, address: '127.0.0.1', directory, silent: true, configureBuckets: buckets.map((name) => ({ name })) })
  .run()
  .then(() => console.log(`S3 stand-in listening on http://127.0.0.1:${port}`))
  .catch((err) => { console.error(err); process.exit(1); });
